using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;
using Zennenex.Services.Workflow;
using Zennenex.Stubs.Devices;

namespace Zennenex.Start
{
    /// <summary>
    /// The main window's print buttons (start, stop, reset, test, 1D mapping) and what the window
    /// shows of the cycle: progress, the step each table is in, the print state and the dialogs.
    /// </summary>
    public partial class Shell
    {
        private static PrintWorkflow Workflow => PrintWorkflow.Instance;

        /// <summary>
        /// The tasks PrintWorkflow runs its cycle, its online feed and its burn-in on. It keeps them
        /// to itself, but the program must not end before them: the runtime aborts the threads
        /// left at its exit, and the cycle answers that abort in its catch with a box.
        /// </summary>
        private static readonly FieldInfo[] CycleTasks = new[] { "task", "onlineTask" }
            .Select(name => typeof(PrintWorkflow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)).ToArray();

        private readonly ManualResetEventSlim _stopDone = new ManualResetEventSlim(true);

        private void StartPrint(string[] args)
        {
            // The window's start is disabled while the environment blocks exposure.
            if (_exposureBlocked)
                throw new InvalidOperationException("exposure is blocked by the environment");
            Workflow.StartBoot();
            _out.WriteLine("start requested");
        }

        /// <summary>
        /// As closing the main window does: a cycle that has not ended is stopped, and the program
        /// waits for its end: its tasks, every table's run and the stop's shutdown of the
        /// projectors and lasers.
        /// </summary>
        public void StopCycle()
        {
            var tasks = CycleTasks.Select(f => f.GetValue(Workflow) as Task).Where(t => t != null && !t.IsCompleted).ToArray();
            if (tasks.Length == 0 && TableManager.Instance.Tables.All(t => !t.IsRunning))
                return;
            _stopDone.Reset();
            StopPrint(new string[0]);
            // The tasks catch whatever their cycle throws.
            Task.WaitAll(tasks);
            TableManager.Instance.Tables.ForEach(t => t.waitHandle.WaitOne());
            _stopDone.Wait();
        }

        private void StopPrint(string[] args)
        {
            Workflow.StopBoot();
            _out.WriteLine("stop requested");
        }

        private void ResetPrint(string[] args)
        {
            Workflow.ResetMachineStatus();
            _out.WriteLine("reset: {0}", string.Join(", ", TableManager.Instance.Tables.Select(t => t.Name + "=" + t.MachineStatus)));
        }

        private void TestPrint(string[] args)
        {
            Workflow.Test();
            _out.WriteLine("test requested");
        }

        private void Mapping(string[] args)
        {
            Workflow.Run1DMapping();
            _out.WriteLine("mapping requested");
        }

        /// <summary>Prints the print cycle's events and answers its dialogs as the window does.</summary>
        private void PrintCycleEvents()
        {
            foreach (var service in new ServiceBase[] { Workflow, ExposureService.Instance })
            {
                service.StatusProcess += (s, e) => _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "progress {0} {1} {2}% {3:0.###}s", e.Table?.Name, e.Proecess, e.Value, e.ElapsedSeconds));
                service.MessWaitConfirmEvent += Confirm;
            }
            Workflow.EnableStopButton += (s, e) => _stopDone.Set();
            Workflow.TableStepState += (t, state) => _out.WriteLine("table {0} state {1}", t.Name, state);
            Workflow.PrintStatus += printing => _out.WriteLine("printing {0}", printing);
            Workflow.GratingNotReady += () => _out.WriteLine("grating ruler of the exposure Y axis not ready");
            Workflow.UpdateAlreadyPrinted += () => _out.WriteLine("printed {0}: {1}", JobProviderService.Instance.CurrentJob?.Name,
                string.Join(", ", JobProviderService.Instance.Layers.Values.Select(l => l.Name + "=" + l.Printed)));
            foreach (var table in TableManager.Instance.Tables)
                table.StepChanged += (t, step) =>
                {
                    _out.WriteLine("table {0} step {1}", t.Name, step);
                    // A table holds the projectors from 检查DLP to 曝光结束 (no other table
                    // prints meanwhile), so the strips in between are its board's.
                    if (step == "检查DLP")
                        _stripsBeforeExposure = PluginHelper.QueryPlugins<IDlpController>().OfType<StubDlpController>().Sum(c => c.StripHistory.Count);
                    if (step == "曝光结束")
                        PrintDlpStrips(t);
                };
        }

        /// <summary>A dialog of the cycle or the online flow: the window asks the operator; Cancel tells the flow the answer was No.</summary>
        private void Confirm(object sender, MessDialogConfirmEventArgs e)
        {
            _out.WriteLine("confirm {0}: {1}", e.Title, e.Content);
            e.Cancel = MessageBox.Show(e.Content, e.Title, e.IsYesNo ? MessageBoxButtons.YesNo : MessageBoxButtons.OK) == DialogResult.No;
        }

        private int _stripsBeforeExposure;

        /// <summary>
        /// The strips each DLP stand-in was given since the table's exposure began: the frames the
        /// trigger showed of each, its raster rectangle, the shapes the CAM cut in it and whether
        /// it was inverted.
        /// </summary>
        private void PrintDlpStrips(ITableConfiguration table)
        {
            foreach (var controller in PluginHelper.QueryPlugins<IDlpController>().OfType<StubDlpController>())
            {
                var history = controller.StripHistory;
                foreach (var dlp in history.Skip(_stripsBeforeExposure).GroupBy(r => r.DlpId))
                    _out.WriteLine("dlp {0} printed for {1}: {2}", dlp.Key, table.Name,
                        string.Join(", ", dlp.Select(r => string.Format(CultureInfo.InvariantCulture, "strip {0} {1} {2} frames {3} {4} shapes{5}",
                            r.StripIndex, r.ScanDirection, r.Frames, r.RasteRect, r.Raster.Shapes, r.Inverse ? " inverted" : ""))));
            }
        }
    }
}

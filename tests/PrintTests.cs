/*
 * Drives the simulated machine through MachineFixture text commands (load, start, stop, reset,
 * test and sim switch or servo), then checks the tables' steps and states, the stub DLP's strip
 * history and printed lines, the stub lasers, the production record file and the exposure trace
 * files. Some tests set job, table or context state directly, or call non-public workflow and
 * exposure methods through Private, to check one rule of the cycle in isolation. The singletons
 * the tests use (TableManager, JobProviderService, SystemConfiguration, AlarmHelper and
 * ZennenexContext) are shared, so each test saves and restores what it changes. The constructor
 * clears alarms before every test, and Dispose stops the cycle and puts the run mode, table
 * statuses, alarms and loaded job back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennenex.Calibration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Utity;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;
using Zennenex.Services.Workflow;
using Zennenex.Stubs.Devices;

namespace Zennenex.Tests
{
    /// <summary>The print cycle started, stopped and reset from the program, and the rules it rests on.</summary>
    [Collection("machine")]
    public class PrintTests : IDisposable
    {
        /// <summary>
        /// The fixture is shared by every test in the machine collection. Its Run returns the
        /// command's printed text, which several tests search.
        /// </summary>
        private readonly MachineFixture _machine;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own instance,
        /// which Dispose releases.
        /// </summary>
        private readonly ShippedJobs _jobsFile = new ShippedJobs();

        /// <summary>
        /// Clearing here means each test starts with no current alarm, whatever the previous test
        /// left raised.
        /// </summary>
        public PrintTests(MachineFixture machine)
        {
            _machine = machine;
            ClearAlarms();
        }

        public void Dispose()
        {
            // Stopping comes first, so no table is still running while its status is reset below.
            Stop();
            // OutsideOnceTheCycleDoesNotWaitForTheStartButton switches to Produce. The other tests
            // rely on Once, which waits at 等待启动.
            SystemConfiguration.Instance.RunMode = RunMode.Once;
            // Undoes the ForceStop, EMG and ErrorRelease statuses that the alarm, reset and start
            // tests set on the tables.
            foreach (var table in TableManager.Instance.Tables)
                table.ResetMachinStatus();
            ClearAlarms();
            _machine.Run("unload DEMO-2S");
            _jobsFile.Dispose();
        }

        private static PrintWorkflow Workflow => PrintWorkflow.Instance;

        /// <summary>
        /// Single expects exactly one IDlpController of the stub type. Its StripHistory keeps
        /// growing across tests, so the tests compare counts taken before and after.
        /// </summary>
        private static StubDlpController Dlps => PluginHelper.QueryPlugins<IDlpController>().OfType<StubDlpController>().Single();

        private void ClearAlarms()
        {
            // ToArray takes every current ID before Remove runs, so Remove is given a fixed list
            // rather than a query over the alarms it removes.
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
        }

        private void Stop()
        {
            Workflow.StopBoot();
            // Asserting here makes a cycle that has not stopped within 60000 ms fail the test, or
            // fail the Dispose that calls it.
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => !t.IsRunning), 60000));
        }

        private static int ProductionRecords()
        {
            var path = Path.Combine(FileSystem.ConfigsPath, "produceinfo.json");
            // The record file holds a JSON array with one element per record. A missing file
            // counts as 0, so tests can take a count before a run and compare after.
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)).Count : 0;
        }

        private void PressStart(string table)
        {
            // Turning the simulated switch on and then off gives one press and release of that
            // table's Start button.
            _machine.Run("sim switch Start " + table + " on");
            _machine.Run("sim switch Start " + table + " off");
        }

        [Fact]
        public void StartPrintsABoardOnBothTablesWithItsRecords()
        {
            _machine.Run("load DEMO-2S");
            // As shipped: a one-layer job loaded earlier switches the tables to one side for good.
            foreach (var table in TableManager.Instance.Tables)
                table.WorkMode = WorkMode.BothSide;
            var top = JobProviderService.Instance.Layers[LayerSide.Front];
            var printed = top.Printed;
            // The history and the record file carry entries from earlier tests, so the checks
            // below count only what this run adds.
            var strips = Dlps.StripHistory.Count;
            var records = ProductionRecords();
            var started = DateTime.Now;

            Assert.Contains("start requested", _machine.Run("start"));
            // RunMode Once waits at 等待启动 for each table's Start button.
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 30000));
            PressStart("Table1");
            PressStart("Table2");
            // Each table runs to 结束 and comes back to wait for the next board, now on its reverse side.
            Assert.True(Poll.Eventually(() => top.Printed == printed + 2 && TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 120000));

            Assert.All(TableManager.Instance.Tables, t => Assert.Equal(LayerSide.Reverse, t.CurrentLayserSide));
            // 11 engines 56 mm apart, 4 strips each, on 2 tables; 412.22 mm of data at a 0.0076 mm
            // grid pitch and 100 mm/s gives 542 trigger pulses, one frame each.
            var shown = Dlps.StripHistory.Skip(strips).ToList();
            // 11 engines × 4 strips × 2 tables = 88 strips added by this run.
            Assert.Equal(88, shown.Count);
            Assert.All(shown, s => Assert.Equal(542, s.Frames));
            Assert.All(PluginHelper.QueryPlugins<ILaserController>().OfType<StubLaserController>(), l => Assert.False(l.IsOn));
            // One record is added per board, so two tables give 2.
            Assert.Equal(records + 2, ProductionRecords());
            // Trace files are matched by job and layer prefix and kept only if written from one
            // second before the start onwards. This leaves out files from earlier runs but keeps
            // those written in the same second as the start.
            var traces = Directory.GetFiles(Path.Combine(FileSystem.LogsPath, "exposures"), "DEMO-2SDEMO-2S-TOP*")
                .Where(f => File.GetLastWriteTime(f) >= started.AddSeconds(-1)).ToList();
            // Each table writes its own trace, whose file name carries the table's name.
            Assert.Contains(traces, f => f.Contains("Table1"));
            Assert.Contains(traces, f => f.Contains("Table2"));
        }

        [Fact]
        public void EachTableBurnsItsOwnBledsIntoAnInnerBoardsASide()
        {
            // The shipped calibration places B1/B2 on Table1's bottom coordinates and B3/B4 on
            // Table2's; the BLED controller must switch all four.
            TestJobs.Copy("DEMO-2S", "INNER-BLED", j =>
            {
                j.JobType = JobType.内层;
                j.ResistBledSpan = 0.5;
                j.RegistrationAlignmentType = AlignmentType.NoAlignment;
            });
            // PopulateObject sets the tables' Bleds property straight from JSON. This splits B1 to
            // B4 between the two tables, as the calibration does.
            JsonConvert.PopulateObject("{ \"Bleds\": \"1,2\" }", _machine.Table("Table1"));
            JsonConvert.PopulateObject("{ \"Bleds\": \"3,4\" }", _machine.Table("Table2"));
            try
            {
                TestJobs.Load("INNER-BLED");
                foreach (var table in TableManager.Instance.Tables)
                    table.WorkMode = WorkMode.BothSide;
                // The inner job is checked on its A-side layer, not the Front layer used by
                // DEMO-2S.
                var a = JobProviderService.Instance.Layers[LayerSide.A];
                var printed = a.Printed;
                _machine.Run("start");
                Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 30000));
                PressStart("Table1");
                PressStart("Table2");
                // If the wait times out, the message lists each table's name and step, showing
                // where the cycle stopped.
                Assert.True(Poll.Eventually(() => a.Printed == printed + 2, 120000), string.Join(", ", TableManager.Instance.Tables.Select(t => t.Name + " " + t.Step)));
            }
            finally
            {
                Stop();
                foreach (var table in TableManager.Instance.Tables)
                    JsonConvert.PopulateObject("{ \"Bleds\": \"\" }", table);
            }
        }

        [Fact]
        public void AnExposureEndPrintsOnlyTheStripsOfItsBoardNotTheBurnIns()
        {
            _machine.Run("load DEMO-2S");
            foreach (var table in TableManager.Instance.Tables)
                table.WorkMode = WorkMode.BothSide;
            _machine.Run("start");
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 30000));
            // The burn-in, accepted while the cycle waits for the Start buttons, shows strips for
            // both tables' places until the stop.
            var strips = Dlps.StripHistory.Count;
            // The test command starts the burn-in while both tables still wait for their Start
            // buttons.
            Dialogs.Answer(() => _machine.Run("test"));
            // At least 88 strips, 11 × 4 for each of the 2 tables, show that the burn-in covered
            // both tables' places.
            Assert.True(Poll.Eventually(() => Dlps.StripHistory.Count >= strips + 88, 60000));
            // The burn-in ends its pass after the stop, when the tables already show no run; a
            // board started before would have its context cleared and the projectors reset.
            Assert.True(Task.Run(() => _machine.Shell.StopCycle()).Wait(60000));

            var top = JobProviderService.Instance.Layers[LayerSide.Front];
            var printed = top.Printed;
            _machine.Run("start");
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 30000));
            // Only output written after this point is examined, which leaves out the burn-in's
            // lines.
            var from = _machine.Output.Length;
            // Only Table1 is started, so exactly one board, and Printed + 1, is expected.
            PressStart("Table1");
            Assert.True(Poll.Eventually(() => top.Printed == printed + 1, 120000));
            // 11 engines, 4 strips each, every one shown by the board's 542 trigger pulses.
            var shown = _machine.Output.Substring(from).Split('\n').Where(l => l.StartsWith("dlp ")).ToList();
            Assert.All(shown, l => Assert.Contains(" printed for Table1: ", l));
            // Splitting a line on "strip " gives one piece more than its strip mentions. Summing
            // those over the lines must give 44, which is 11 engines × 4 strips for the one board,
            // with no burn-in strips mixed in.
            Assert.Equal(44, shown.Sum(l => l.Split(new[] { "strip " }, StringSplitOptions.None).Length - 1));
            // Every strip must have been shown by frames. A line reporting " 0 frames" would mean
            // a strip was counted but never lit.
            Assert.DoesNotContain(shown, l => l.Contains(" 0 frames"));
        }

        [Fact]
        public void StopMidCycleBringsEveryTableToExitAndClosesTheLasers()
        {
            _machine.Run("load DEMO-2S");
            _machine.Run("start");
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.Step == "等待启动"), 30000));
            PressStart("Table1");
            PressStart("Table2");
            // Waiting until a table is in the Print process makes the stop below land in the
            // middle of a pass.
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.Any(t => t.PrintProecess == PrintProecess.Print), 60000));

            // The stop sends every table to 退出 at once; a strip loop already running finishes
            // before its table leaves.
            var text = _machine.Run("stop");
            Assert.Contains("stop requested", text);
            // The step change to 退出 is in the stop command's own output, so every table receives
            // it before the command returns.
            Assert.All(TableManager.Instance.Tables, t => Assert.Contains("table " + t.Name + " step 退出", text));
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => !t.IsRunning), 60000));
            // The lasers are given 10000 ms more after the tables stop running, as they close
            // after the tables leave.
            Assert.True(Poll.Eventually(() => PluginHelper.QueryPlugins<ILaserController>().OfType<StubLaserController>().All(l => !l.IsOn), 10000));
        }

        [Fact]
        public void ResetIsRefusedWhileAnAxisHasLostServo()
        {
            var table = _machine.Table("Table1");
            // ForceStop is set directly, putting the table in the state that a reset is meant to
            // clear.
            table.MachineStatus = MachineStatus.ForceStop;
            _machine.Run("sim servo T1_X off");
            try
            {
                Dialogs.Answer(() => _machine.Run("reset"));
                // The status is unchanged, which shows that the reset was refused while the T1_X
                // servo was off.
                Assert.Equal(MachineStatus.ForceStop, table.MachineStatus);
            }
            finally
            {
                // The servo is restored in finally, so a failed assertion does not leave Table1
                // without servo for later tests.
                _machine.Run("sim servo T1_X on");
            }
            // With the servo back, the same reset succeeds and reports Table1 as Normal.
            Assert.Contains("Table1=Normal", _machine.Run("reset"));
        }

        [Fact]
        public void AStartWithAnUnreleasedAlarmIsRefused()
        {
            // ErrorRelease on Table2 alone is expected to block the start for both tables.
            _machine.Table("Table2").MachineStatus = MachineStatus.ErrorRelease;
            Dialogs.Answer(() => _machine.Run("start"));
            // The 500 ms pause gives a start that was wrongly accepted time to show up as a
            // running table before the check.
            Thread.Sleep(500);
            Assert.All(TableManager.Instance.Tables, t => Assert.False(t.IsRunning));
        }

        [Fact]
        public void AlarmsActByTheirLevel()
        {
            var table1 = _machine.Table("Table1");
            var table2 = _machine.Table("Table2");
            // Stop (the cycle's error alarm, level C) with a table stops only that table.
            AlarmHelper.Instance.Add(this, new AlarmInfo(9901, "test C", AlarmLevel.Stop, AlarmRelease.Reset, table1, "test"));
            Assert.Equal(MachineStatus.ForceStop, table1.MachineStatus);
            // The step is already 退出 when Add returns, so raising the alarm moves the table at
            // once.
            Assert.Equal("退出", table1.Step);
            Assert.NotEqual(MachineStatus.ForceStop, table2.MachineStatus);
            // D stops the boot and marks every table EMG.
            AlarmHelper.Instance.Add(this, new AlarmInfo(9902, "test D", AlarmLevel.D, AlarmRelease.Reset, null, "test"));
            Assert.All(TableManager.Instance.Tables, t => Assert.Equal(MachineStatus.EMG, t.MachineStatus));
            // boolStop is set on each table as well as the EMG status.
            Assert.All(TableManager.Instance.Tables, t => Assert.True(t.boolStop));
            // Below the level now held, an alarm changes nothing.
            AlarmHelper.Instance.Add(this, new AlarmInfo(9903, "test B", AlarmLevel.B, AlarmRelease.Reset, null, "test"));
            Assert.All(TableManager.Instance.Tables, t => Assert.Equal(MachineStatus.EMG, t.MachineStatus));
            // A recoverable one is cleared by reset.
            Assert.Contains("Table1=Normal, Table2=Normal", _machine.Run("reset"));
        }

        [Fact]
        public void CompensationFollowsTheCalibrationMode()
        {
            // Only Table1's table and coordinates are taken. SetCompensate is given that list, and
            // the assertions read those coordinates.
            var tables = TableManager.Instance.Tables.Where(t => t.Name == "Table1").ToList();
            var coordinates = CoorManager.Instance.Coordinates.Where(c => c.Name.Contains("Table1")).Cast<TZCoordinate>().ToList();
            // The configured mode is saved so the finally block can restore it and apply it again.
            var mode = SystemConfiguration.Instance.Calibmode;
            try
            {
                SystemConfiguration.Instance.Calibmode = CalibMode.OneStep;
                Workflow.SetCompensate(tables);
                // OneStep gives Laminatek with CTCalibration. TwoStep, below, gives DlpLive with
                // DefectCorrect instead.
                Assert.All(coordinates, c => Assert.Equal(CompensateType.Laminatek | CompensateType.CTCalibration, c.CompensateType));
                SystemConfiguration.Instance.Calibmode = CalibMode.TwoStep;
                Workflow.SetCompensate(tables);
                Assert.All(coordinates, c => Assert.Equal(CompensateType.DlpLive | CompensateType.DefectCorrect, c.CompensateType));
            }
            finally
            {
                SystemConfiguration.Instance.Calibmode = mode;
                Workflow.SetCompensate(tables);
            }
            // The test expects the configured mode, once restored and applied, to leave the
            // coordinates at Raw.
            Assert.All(coordinates, c => Assert.Equal(CompensateType.Raw, c.CompensateType));
        }

        [Fact]
        public void OutsideOnceTheCycleDoesNotWaitForTheStartButton()
        {
            _machine.Run("load DEMO-2S");
            // Dispose puts the run mode back to Once after this test.
            SystemConfiguration.Instance.RunMode = RunMode.Produce;
            _machine.Run("start");
            // No Start button is pressed here, so a table that reaches Load or Alignment shows
            // that the cycle went on without waiting at 等待启动.
            Assert.True(Poll.Eventually(() => TableManager.Instance.Tables.All(t => t.PrintProecess == PrintProecess.Load || t.PrintProecess == PrintProecess.Alignment), 30000));
        }

        [Fact]
        public void ReachingTheCopyCountEndsTheCycleThroughTheExitStep()
        {
            // With Copies set to 1, the first board printed reaches the copy count.
            TestJobs.Copy("DEMO-1S", "ONE-COPY", j => j.Copies = 1);
            TestJobs.Load("ONE-COPY");
            var table = _machine.Table("Table1");
            // This is Table1's vacuum switch. It opens while the board is held and must be closed
            // again by 退出.
            var vacuum = PluginHelper.QueryPlugin<ISwitchController>().Switches.Single(s => s.SwitchType == SwitchType.Vacuum && s.PlatformName == "Table1");
            _machine.Run("start");
            Assert.True(Poll.Eventually(() => table.Step == "等待启动", 30000));
            // The one copy printed, 超数 tells so (answered) and the table leaves through 退出,
            // which switches its vacuum off, before the loop ends.
            Dialogs.Answer(() =>
            {
                PressStart("Table1");
                // Seeing the vacuum open first proves the board was held, so the final check shows
                // that 退出 closed it rather than that it never opened.
                Assert.True(Poll.Eventually(() => vacuum.Opened, 60000));
                Assert.True(Poll.Eventually(() => !table.IsRunning, 120000));
            });
            Assert.False(vacuum.Opened);
        }

        /// <summary>
        /// Calls a non-public instance method by name through reflection and returns its result
        /// boxed. A name that matches no such method makes GetMethod return null and the call
        /// throw.
        /// </summary>
        private static object Private(object service, string method, params object[] args)
        {
            return service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        [Fact]
        public void ThePcbRasterRegionOfAPanelSpansAllItsBoards()
        {
            // Two rows 300 high give a panel of two boards, whose regions the raster region must
            // cover.
            TestJobs.Copy("DEMO-2S", "TWO-ROWS", j => { j.FormatRows = 2; j.FormatHeight = 300; });
            TestJobs.Load("TWO-ROWS");
            var boards = JobProviderService.Instance.LocalRegions.Select(r => r.R).ToList();
            Assert.Equal(2, boards.Count);
            // RasterRegion is called for Table1 with 0d as its second argument.
            var region = (RectD)Private(ExposureService.Instance, "RasterRegion", "Table1", 0d);
            // Left and right are the boards' own (no triangle here); bottom and top are padded alike.
            Assert.Equal(boards.Min(b => b.Left), region.Left, 6);
            Assert.Equal(boards.Max(b => b.Right), region.Right, 6);
            // Since the bottom and top padding are equal, the region's centre in Y is the midpoint
            // between the lowest board bottom and the highest board top.
            Assert.Equal((boards.Min(b => b.Bottom) + boards.Max(b => b.Top)) / 2, region.CenterY, 6);
        }

        [Fact]
        public void TheCamIsTransformedWithTheRegionsThatHaveAMatrix()
        {
            _machine.Run("load DEMO-2S");
            var table = _machine.Table("Table1");
            table.CurrentLayserSide = LayerSide.Front;
            var geoms = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[LayerSide.Front]];
            var cam = new ZennenexHandle<ICamProvider>("loadcam") { Result = ZennenexCamPool.LoadCamData(geoms.ObjFilePath) };
            var parts = JobProviderService.Instance.Partitions[LayerSide.Front].ToList();
            var region = JobProviderService.Instance.PcbRegion;
            // Both entries are keyed by the PCB region and a partition. Only the first has a
            // matrix, so TransformCam must use that one and pass over the other without raising
            // alarm 7201.
            IDictionary<(RectD, RectD), AlignmentResult> result = new Dictionary<(RectD, RectD), AlignmentResult>
            {
                { (region, parts[0].R), new AlignmentResult(Matrix.CreateDefault(), null) },
                { (region, parts[1].R), new AlignmentResult(null, null) },
            };
            // TransformCam reads the loaded CAM and the alignment results from the table's context
            // under these keys. The finally block clears them and disposes the CAM.
            ZennenexContext.Set(table.Name, "loadCamHandle", cam);
            ZennenexContext.Set(table.Name, "alignmentResult", result);
            try
            {
                Assert.True(ExposureService.Instance.TransformCam(table));
                Assert.DoesNotContain(AlarmHelper.Instance.CurrentAlarms, a => a.ID == 7201);
            }
            finally
            {
                ((IDisposable)cam.Result).Dispose();
                ZennenexContext.Clear(table.Name);
            }
        }

        [Fact]
        public void TheSinglePointErrorsTakeTheLastCameraPointToo()
        {
            // The camera and reference points match except the third, whose Y is 10 against 11,
            // which is 1 mm.
            var cam = new List<PointD> { new PointD(0, 0), new PointD(10, 0), new PointD(0, 10) };
            var reference = new List<PointD> { new PointD(0, 0), new PointD(10, 0), new PointD(0, 11) };
            // The result is taken through Private because the method is not public. Its first
            // three values are not checked, and the last three are compared after rounding to 6
            // places, with 1 mm appearing as 1000.
            var errors = (List<double>)Private(Workflow, "CaMaxABSPEError", cam, reference, Matrix.CreateDefault());
            // Only the last point is 1 mm off its reference, in Y.
            Assert.Equal(new[] { 0d, 1000d, 1000d }, errors.Skip(3).Select(e => Math.Round(e, 6)));
        }

        [Fact]
        public void RegistrationTakesTheMarkOfTheBottomLeftMostPartition()
        {
            // The load gives a registration job one partition and no marks; here it has DEMO-2S's
            // marks and three partitions, listed right, left, middle: the left one (No 0, marks
            // M1-M4, the first of them at 10,10) is the bottom-left-most.
            _machine.Run("load DEMO-2S");
            var table = _machine.Table("Table1");
            var parts = JobProviderService.Instance.Partitions[LayerSide.Front].ToList();
            // These marks are taken from DEMO-2S before the registration job is loaded, because
            // that load leaves the layer with none.
            var marks = JobProviderService.Instance.Marks[table][LayerSide.Front];
            TestJobs.Copy("DEMO-2S", "REGISTRATION", j => j.JobType = JobType.Registration);
            TestJobs.Load("REGISTRATION");
            table.CurrentLayserSide = LayerSide.Front;
            // The partitions are put in the order right, left, middle, so the chosen one is not
            // simply the first in the list.
            JobProviderService.Instance.Partitions[LayerSide.Front] = new[] { parts[2], parts[0], parts[1] };
            JobProviderService.Instance.Marks[table][LayerSide.Front] = marks;
            try
            {
                // The method stores the table's default camera-to-world matrices in the context,
                // where they are read back below.
                Private(Workflow, "CalculateDefaultCam2WorldMatrices", table);
                // Single expects exactly one matrix for the table. The finally block clears the
                // table's context.
                var matrix = ZennenexContext.GetDefaultMatrices(table.Name).Single().Value;
                // The board's centre (300, 200) plus MarkRealX/Y (10, 10) less the mark's position.
                Assert.Equal(new PointD(300, 200), matrix.Transform(PointD.Zero));
            }
            finally
            {
                ZennenexContext.Clear(table.Name);
            }
        }

        [Fact]
        public void TheProductionRecordKeepsTheJobsLeftAndBottomMargins()
        {
            TestJobs.Copy("DEMO-2S", "MARGINS", j =>
            {
                j.FormatMarginLeft = 1;
                j.FormatMarginRIGHT = 2;
                j.FormatMarginTop = 3;
                j.FormatMarginBottom = 4;
            });
            TestJobs.Load("MARGINS");
            var records = ProductionRecords();
            var table = _machine.Table("Table1");
            // As in a cycle, which clears it at its end.
            table.stopWatch = System.Diagnostics.Stopwatch.StartNew();
            // The call gets one default alignment result and empty motion and matrix lists, which
            // is enough for it to append one record.
            Workflow.RecordJobInfo(table, new[] { new AlignmentResult(Matrix.CreateDefault(), null) }, new List<MotionExposureArgs>(), new List<Matrix>());
            var all = JArray.Parse(File.ReadAllText(Path.Combine(FileSystem.ConfigsPath, "produceinfo.json")));
            Assert.Equal(records + 1, all.Count);
            // RecordInfo holds a JSON string, so it is parsed a second time to reach BoardInfo.
            // The key MargionBottom is used as the record spells it.
            var board = JObject.Parse((string)all.Last["RecordInfo"])["BoardInfo"];
            Assert.Equal(1, (double)board["MarginLeft"]);
            // The right and top margins, 2 and 3, differ from these, so a record that took them
            // instead would fail.
            Assert.Equal(4, (double)board["MargionBottom"]);
        }
    }
}

/*
 * Each job command takes the job name as its first argument and looks it up by name in the list
 * whose button it mirrors: ready-to-print for load, unload and edit, end-print for reprint. It
 * then prints the outcome: the current job after load, unload and edit, and both lists after
 * reprint and refresh.
 */
using System;
using System.Globalization;
using System.Linq;
using Zennenex.JobDesigner.ViewModel;
using Zennenex.Kernal._2D;
using Zennenex.Product.Alarm;
using Zennenex.Services.Job;

namespace Zennenex.Start
{
    /// <summary>
    /// The commands of the main window's job lists; each goes through the list's view model to
    /// the job service, as the window's buttons do.
    /// </summary>
    public partial class Shell
    {
        private static JobProviderService JobService => JobProviderService.Instance;

        private void Jobs(string[] args)
        {
            // Ready-to-print is listed before end-print. Each job's state and type are read from
            // its internalJob, not from the view.
            foreach (var list in new[] { JobService.viewModelReadToPrint, JobService.viewModelEndPrint })
            {
                _out.WriteLine("{0}:", list.ViewType);
                foreach (var view in list.Jobs)
                {
                    _out.WriteLine("  {0} state={1} type={2}", view.Name, view.internalJob.State, view.internalJob.JobType);
                }
            }
        }

        private void Load(string[] args)
        {
            JobService.viewModelReadToPrint.SetCurrentPrintJob(FindJob(JobService.viewModelReadToPrint, Arg(args, 0, "job")));
            PrintCurrentJob();
        }

        private void Unload(string[] args)
        {
            JobService.viewModelReadToPrint.UnloadJob(FindJob(JobService.viewModelReadToPrint, Arg(args, 0, "job")));
            PrintCurrentJob();
        }

        private void Reprint(string[] args)
        {
            JobService.viewModelEndPrint.RePrint(FindJob(JobService.viewModelEndPrint, Arg(args, 0, "job")));
            Jobs(args);
        }

        private void Edit(string[] args)
        {
            // The found view's internalJob is passed to SaveJob; nothing here changes it first.
            JobService.viewModelReadToPrint.SaveJob(FindJob(JobService.viewModelReadToPrint, Arg(args, 0, "job")).internalJob);
            PrintCurrentJob();
        }

        private void Refresh(string[] args)
        {
            // The database is reloaded before listing, so the lists show what RefreshDb read.
            JobService.RefreshDb();
            Jobs(args);
        }

        private void Alarms(string[] args)
        {
            foreach (var alarm in AlarmHelper.Instance.CurrentAlarms)
            {
                _out.WriteLine("alarm {0}", alarm);
            }
        }

        private void PrintCurrentJob()
        {
            var job = JobService.CurrentJob;
            // With no current job, the layers, partitions, local regions and pcb region are all
            // skipped.
            if (job == null)
            {
                _out.WriteLine("current job: none");
                return;
            }
            _out.WriteLine("current job: {0} state={1} type={2}", job.Name, job.State, job.JobType);
            foreach (var layer in JobService.Layers)
            {
                _out.WriteLine("  layer {0}: {1}", layer.Key, layer.Value.Name);
            }
            foreach (var side in JobService.Partitions)
            {
                // Partitions are grouped by side, each shown as number=rectangle; a side holding
                // partition 1 at 0,0 of size 250x300 prints "1=[0,0 250x300]".
                _out.WriteLine("  partitions {0}: {1}", side.Key, string.Join(" ", side.Value.Select(p => p.No + "=" + Format(p.R))));
            }
            _out.WriteLine("  local regions: {0}", string.Join(" ", JobService.LocalRegions.Select(r => r.Pos + "=" + Format(r.R))));
            _out.WriteLine("  pcb region: {0}", Format(JobService.PcbRegion));
        }

        private static UcJobsViewModel.JobView FindJob(UcJobsViewModel list, string name)
        {
            return Find(list.Jobs, j => j.Name, name, "job in the " + list.ViewType + " list");
        }

        private static string Format(RectD r)
        {
            // Invariant culture keeps the dot as decimal separator whatever the machine's locale.
            // The 0.### format rounds to three decimals and drops trailing zeros, so X=1.23456,
            // Y=2, Width=100.25, Height=50 gives "[1.235,2 100.25x50]".
            return string.Format(CultureInfo.InvariantCulture, "[{0:0.###},{1:0.###} {2:0.###}x{3:0.###}]", r.X, r.Y, r.Width, r.Height);
        }
    }
}

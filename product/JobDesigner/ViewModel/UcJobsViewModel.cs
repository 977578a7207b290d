using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Database;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal.Logs;

namespace Zennenex.JobDesigner.ViewModel
{
    /// <summary>
    /// View model of a job list (jobs still to print, or finished jobs). The list's buttons call
    /// the public commands, which raise the events the job service listens to.
    /// </summary>
    public class UcJobsViewModel
    {
        /// <summary>
        /// One row of the list.
        /// </summary>
        public class JobView
        {
            public JobView(EntityJob job)
            {
                internalJob = job;
            }

            public EntityJob internalJob { get; }

            public string Name => internalJob.Name;

            public override string ToString()
            {
                return $"{internalJob.Name} ({internalJob.JobType}, {internalJob.State})";
            }
        }

        private UcJobsViewModel _partner;

        public UcJobViewType ViewType { get; private set; }

        public List<JobView> Jobs { get; private set; } = new List<JobView>();

        #region 事件
        public event Action<EntityJob> SetCurrnetPrintJobHandler;
        public event Action<EntityJob> UnloadJobHandler;
        public event Action<EntityJob> JobEditHandler;
        public event Action<JobView> RePrintHanler;
        #endregion

        #region 列表
        /// <summary>
        /// Fills the list from the job database: jobs whose layers have all printed their copies
        /// are finished, the others ready to print.
        /// </summary>
        public void LoadAllJob(UcJobViewType viewType)
        {
            ViewType = viewType;
            Jobs = DBHelper.JobSystem.Query<EntityJob>(j => IsFinished(j) == (viewType == UcJobViewType.FinishPrint))
                .OrderBy(j => j.Name)
                .Select(j => new JobView(j))
                .ToList();
        }

        /// <summary>
        /// Pairs the ready and the finished list so a refresh of one refreshes both.
        /// </summary>
        public void BindReAndEndPrint(UcJobsViewModel partner)
        {
            _partner = partner;
        }

        public void Refresh()
        {
            LoadAllJob(ViewType);
            _partner?.LoadAllJob(_partner.ViewType);
        }

        /// <summary>
        /// Reads the job database file again and reloads this list.
        /// </summary>
        public void RefreshDb()
        {
            DBHelper.JobSystem.Reload();
            LoadAllJob(ViewType);
        }

        private static bool IsFinished(EntityJob job)
        {
            var layers = job.GetLayers(null, false);
            return job.Copies > 0 && layers.Count > 0 && layers.All(l => l.Printed >= job.Copies);
        }
        #endregion

        #region 命令
        public void SetCurrentPrintJob(JobView view)
        {
            SetCurrnetPrintJobHandler?.Invoke(view.internalJob);
        }

        public void UnloadJob(JobView view)
        {
            UnloadJobHandler?.Invoke(view.internalJob);
        }

        /// <summary>
        /// Saves an edited job and tells listeners, so a loaded job is reloaded.
        /// </summary>
        public void SaveJob(EntityJob job)
        {
            job.LastModify = DateTime.Now;
            DBHelper.JobSystem.Update(job);
            Refresh();
            JobEditHandler?.Invoke(job);
        }

        /// <summary>
        /// Prints a finished job again: its layers' printed counts restart at zero, which moves the
        /// job back to the ready list.
        /// </summary>
        public void RePrint(JobView view)
        {
            foreach (var layer in view.internalJob.GetLayers(null, false))
            {
                layer.Printed = 0;
                DBHelper.JobSystem.Update(layer);
            }
            Refresh();
            RePrintHanler?.Invoke(view);
        }

        /// <summary>
        /// Load-job request from the factory message queue: the named job of this list becomes
        /// the current print job.
        /// </summary>
        public void Event_AutoLoadJob(string jobName)
        {
            RefreshDb();
            var view = Jobs.FirstOrDefault(j => j.Name == jobName);
            if (view == null)
            {
                Log.Warn(this, $"自动载入料号失败: 待打印列表中没有料号 {jobName}");
                return;
            }
            SetCurrentPrintJob(view);
        }
        #endregion
    }
}

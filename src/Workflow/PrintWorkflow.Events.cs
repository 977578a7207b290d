using System;
using System.Collections.Generic;
using System.Diagnostics;
using Zennenex.Product;
namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// 印刷过程工作流
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        public event Action<ITableConfiguration, string> TableStepState;

        #region methods

        /// <summary>
        /// 更新对象的序列时间
        /// </summary>
        private void UpdateSeqTime(Dictionary<string, TimeSpan> stepTimes, string stepName, Stopwatch watch)
        {
            // Stopped while recording so the stored time is fixed, then restarted so timing goes
            // on across steps.
            watch.Stop();

            // A repeated step name gets the current time appended to keep the earlier entry; a
            // third repeat within the same second replaces the second one's time.
            if (stepTimes.ContainsKey(stepName))
                stepName += DateTime.Now.ToString("HH:mm:ss");
            stepTimes[stepName] = watch.Elapsed;
            watch.Start();
        }

        #endregion

        #region event handlers
        public event EventHandler JobFoolProofEventHandler;
        #endregion

        public event Action UpdateAlreadyPrinted;
        #region PhotoModeChange
        public event PrintWorkflow.PhotoModeChangedHandler PhotoModeChanged;
        #endregion
        public event EventHandler EnableStopButton;
    }
}

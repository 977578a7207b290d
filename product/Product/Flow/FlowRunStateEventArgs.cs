using System;

namespace Zennenex.Product.Flow
{
    /// <summary>Raised when a calibration flow starts or stops running.</summary>
    public class FlowRunStateEventArgs : EventArgs
    {
        public FlowRunStateEventArgs(bool flowRunning)
        {
            this.FlowRunning = flowRunning;
        }

        public bool FlowRunning { get; }
    }
}

using System;

namespace Zennenex.Plugin.Common.Plugins.Cameras.Align
{
    /// <summary>A light source reports its accumulated on-time.</summary>
    public class UsedTimeUpdateEventArgs : EventArgs
    {
        public UsedTimeUpdateEventArgs(double usedTime)
        {
            UsedTime = usedTime;
        }

        /// <summary>Accumulated on-time in seconds.</summary>
        public double UsedTime { get; }
    }
}

using System;
using System.Collections.Generic;

namespace Zennenex.Plugin.Common.Plugins.PLC
{
    public class PlcSwitchControllerStatusChangedEventArgs : EventArgs
    {
        public PlcSwitchControllerStatusChangedEventArgs(List<PlcSwitchInfo> switches)
        {
            Switches = switches;
        }

        public List<PlcSwitchInfo> Switches { get; }
    }

    /// <summary>A signal the PLC reports.</summary>
    public class PlcSwitchInfo
    {
        public PlcSwitchType SwitchType { get; set; }

        public bool Opened { get; set; }
    }

    public enum PlcSwitchType
    {
        /// <summary>Alarm of the board-cleaning robot: open stops the scan axis.</summary>
        CleanPcbRobot_AlarmSwitch = 0
    }
}

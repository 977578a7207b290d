using System;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Switch
{
    /// <summary>Kinds of machine inputs and outputs; flags so a call can address several.</summary>
    [Flags]
    public enum SwitchType : long
    {
        None = 0,
        /// <summary>Start button of a table (input).</summary>
        Start = 1L << 0,
        /// <summary>Emergency button (input; open = released).</summary>
        EmergencyButton = 1L << 1,
        /// <summary>Tower light: green (reset/ready).</summary>
        OutputResetLED = 1L << 2,
        /// <summary>Tower light: red (stop).</summary>
        OutputStopLED = 1L << 3,
        /// <summary>Tower light: yellow (standby).</summary>
        OutputQuasiStopLED = 1L << 4,
        /// <summary>Per-table working light.</summary>
        OutputWorkLED = 1L << 5,
        /// <summary>Per-table alarm light.</summary>
        OutputAlarmLED = 1L << 6,
        OutputBeep = 1L << 7,
        Vacuum = 1L << 8,
        Vacuum2 = 1L << 9,
        VacuumValve = 1L << 10,
        VacuumValve_Down = 1L << 11,
        Fan = 1L << 12,
        FanTrigger = 1L << 13,
        BlowMachine = 1L << 14,
        ExposeControl = 1L << 15,
        /// <summary>Power of the machine-vision light, camera, lens and laser.</summary>
        MV光源 = 1L << 16,
        MV相机 = 1L << 17,
        MV镜头 = 1L << 18,
        MV激光 = 1L << 19,
        /// <summary>Transfer machine: vertical check / alarm signal.</summary>
        垂直检测 = 1L << 20,
        /// <summary>Transfer machine check request.</summary>
        移栽机检查 = 1L << 21,
        /// <summary>Automatic exposure refusal (per table).</summary>
        自动拒曝 = 1L << 22,
        /// <summary>Refusal of a bad board (per table).</summary>
        不良拒曝 = 1L << 23
    }
}

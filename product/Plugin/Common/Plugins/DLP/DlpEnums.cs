using System.ComponentModel;

namespace Zennenex.Plugin.Common.Plugins.DLP
{
    /// <summary>Direction of a strip scan along Y.</summary>
    public enum ScanDirection
    {
        [Description("正向")]
        Forward = 0,
        [Description("反向")]
        Backward = 1
    }

    /// <summary>What advances the DLP frames.</summary>
    public enum TriggerSource
    {
        /// <summary>The DMD's own timing.</summary>
        DMD = 0,
        /// <summary>Pulses from the axis encoder (PEG).</summary>
        Encoder = 1
    }
}

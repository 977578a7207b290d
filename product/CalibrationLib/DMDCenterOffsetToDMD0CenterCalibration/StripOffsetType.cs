using System.ComponentModel;

namespace Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration
{
    /// <summary>Whether the manual strip offsets move the whole motion or each DLP on its own.</summary>
    public enum StripOffsetType
    {
        [Description("整体")]
        Whole = 0,
        [Description("独立")]
        Independent = 1
    }
}

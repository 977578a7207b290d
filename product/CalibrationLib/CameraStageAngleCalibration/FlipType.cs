using System.ComponentModel;

namespace Zennenex.CalibrationLib.CameraStageAngleCalibration
{
    /// <summary>Mirroring of an image or a board.</summary>
    public enum FlipType
    {
        [Description("左右翻转")]
        Horizontal = 0,
        左右翻转 = 0,
        [Description("上下翻转")]
        Vertical = 1,
        上下翻转 = 1
    }
}

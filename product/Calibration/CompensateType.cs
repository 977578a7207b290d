/*
 * Lists the compensations a coordinate system may apply as bit flags, each a distinct power of
 * two, so any set of them combines in one value.
 */
using System;
using System.ComponentModel;

namespace Zennenex.Calibration
{
    /// <summary>Compensations a coordinate system applies to its moves.</summary>
    [Flags]
    public enum CompensateType
    {
        /// <summary>
        /// Raw is zero, so HasFlag(Raw) is true for every value; test for no compensation with
        /// equality instead.
        /// </summary>
        [Description("无补偿")]
        Raw = 0,
        [Description("Y直线度")]
        flatness_y = 1,
        [Description("X比例")]
        scale_x = 2,
        [Description("平台")]
        plat = 4,
        [Description("2D映射")]
        nonoperation = 8,
        [Description("1D动态")]
        dynamic_1D = 16,
        [Description("运动补偿")]
        moving = 32,
        [Description("Laminatek")]
        Laminatek = 64,
        [Description("CT标定")]
        CTCalibration = 128,
        [Description("DLP实时")]
        DlpLive = 256,
        [Description("缺陷修正")]
        DefectCorrect = 512
    }
}

using System.ComponentModel;

namespace Zennenex.Product
{
    /// <summary>Role of a coordinate system on a table.</summary>
    public enum CoordinateType
    {
        [Description("曝光坐标系")]
        Exposure = 0,
        [Description("对位坐标系")]
        Alignment = 1,
        [Description("载板坐标系")]
        PcbCarrier = 2,
        [Description("底部A/B坐标系")]
        BottomAAndBotoomB = 3
    }
}

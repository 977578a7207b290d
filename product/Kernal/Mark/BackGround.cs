using System.ComponentModel;

namespace Zennenex.Kernal.Mark
{
    /// <summary>Whether a mark is darker or brighter than the image around it.</summary>
    public enum BackGround
    {
        [Description("暗靶点")]
        Dark = 0,
        [Description("亮靶点")]
        Light = 1
    }
}

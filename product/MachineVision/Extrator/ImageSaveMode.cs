using System;

namespace Zennenex.MachineVision.Extrator
{
    /// <summary>Which grabbed mark images are saved.</summary>
    [Flags]
    public enum ImageSaveMode
    {
        不保存 = 0,
        拍照保存 = 1,
        错误保存 = 2
    }
}

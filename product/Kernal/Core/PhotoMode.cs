using System.ComponentModel;

namespace Zennenex.Kernal.Core
{
    /// <summary>How alignment cameras take their pictures.</summary>
    public enum PhotoMode
    {
        /// <summary>Stop at each mark and shoot.</summary>
        [Description("定点拍照")]
        MotionPhotoMotion = 0,
        [Description("飞拍模式")]
        FlyMode = 1,
        [Description("飞拍模式")]
        飞拍模式 = 1,
        /// <summary>Shoot at selected marks only.</summary>
        [Description("选点模式")]
        SelectMode = 2
    }
}

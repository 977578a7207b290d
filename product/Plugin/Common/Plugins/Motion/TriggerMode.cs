using System.ComponentModel;

namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>How exposure pulses are laid along a strip.</summary>
    public enum TriggerMode
    {
        [Description("单点触发")]
        Single = 0,
        [Description("多点触发")]
        Mult = 1,
        [Description("随机触发")]
        Random = 2
    }
}

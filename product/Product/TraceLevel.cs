using System;

namespace Zennenex.Product
{
    /// <summary>Which entries an exposure trace writes.</summary>
    [Flags]
    public enum TraceLevel
    {
        Error = 1,
        Warning = 2,
        Info = 4,
        All = Error | Warning | Info
    }
}

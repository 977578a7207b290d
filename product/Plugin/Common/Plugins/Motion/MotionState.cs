using System;

namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>State bits of an axis.</summary>
    [Flags]
    public enum MotionState
    {
        None = 0,
        ServoActive = 1
    }

    /// <summary>Which position an axis reports.</summary>
    public enum PositionType
    {
        /// <summary>Last commanded position.</summary>
        Command = 0,
        /// <summary>Measured position, without compensation.</summary>
        Raw = 1
    }
}

/*
 * Maps X to Y and Y to X, the other axis of the XY plane.
 */
using System;
using Zennenex.Product;

namespace Zennenex.CalibrationLib.AxisStraightnessCalibration
{
    public static class AxisTypeExtensions
    {
        /// <summary>The other axis of the XY plane.</summary>
        public static AxisType GetOtherAxis(this AxisType axis)
        {
            switch (axis)
            {
                case AxisType.X:
                    return AxisType.Y;
                case AxisType.Y:
                    return AxisType.X;
                default:
                    // Any value besides X and Y throws here instead of falling back to some
                    // default axis.
                    throw new ArgumentOutOfRangeException(nameof(axis), axis, "only X and Y have another axis");
            }
        }
    }
}

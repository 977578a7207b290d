/*
 * Holds one mark's placement for exposure: its info object, its position in the exposure
 * coordinate system, its diameter and an alignment coordinate, all settable after construction.
 */
using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Plugins.Electrolic.BLed;
using Zennenex.Product;

namespace Zennenex.Services.Exposure
{
    public class BledDoInnerMark
    {
        public BledInfo Bled { get; set; }

        /// <summary>
        /// 曝光坐标系位置
        /// </summary>
        public PointD LocationInExposure { get; set; }

        public double Diameter { get; set; }

        public ICoordinate AlignmentCoord { get; set; }

        public BledDoInnerMark(BledInfo bled, PointD locationInExposureCoord, double diameter, ICoordinate coordinate)
        {
            Bled = bled;
            LocationInExposure = locationInExposureCoord;
            Diameter = diameter;
            AlignmentCoord = coordinate;
        }

        /// <summary>
        /// The parameterless constructor leaves every property at its default value, so callers
        /// must assign them afterwards.
        /// </summary>
        public BledDoInnerMark() { }
    }
}

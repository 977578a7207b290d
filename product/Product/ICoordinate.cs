using System.Collections.Generic;
using Zennenex.Calibration;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.Motion;

namespace Zennenex.Product
{
    /// <summary>
    /// A stage coordinate system: its axes, its cameras and the conversion between ideal and real
    /// (controller) positions.
    /// </summary>
    public interface ICoordinate
    {
        string Name { get; }

        /// <summary>Name of the table the coordinate system belongs to.</summary>
        string PlatformName { get; }

        bool Enable { get; }

        CoordinateType CoordinateType { get; }

        ICamera TopCamera { get; }

        ICamera DownCamera { get; }

        IAxis X { get; }

        IAxis Y { get; }

        IAxis Z { get; }

        ZennenexHandle BeginMove(PointD point, double velocity = double.NaN);

        ZennenexHandle BeginMove(AxisType axis, double pos);

        PointD GetIdealPos();

        void SetCompensateType(CompensateType compensateType);

        int SetTrigger(AxisType axisType, double pulseOnTimeMs, double pulseTotalTimeMs, PointD start, PointD end, double triggerDistance, TriggerMode triggerMode = TriggerMode.Single, int zoneID = 0);

        void SetTrigger(AxisType axisType, double pulseOnTimeMs, List<double> idealPositions, int FirstIndex, int LastIndex, string bindname = "", int zoneID = 0);
    }
}

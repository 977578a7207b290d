using System.Collections.Generic;
using Zennenex.Kernal._3D;
using Zennenex.Kernal.Thread;

namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>
    /// One axis of a motion controller. Positions are in coordinate units (mm) unless a member
    /// says drive units (the controller's own units, C2D/D2C convert).
    /// </summary>
    public interface IAxis
    {
        string Name { get; }

        /// <summary>Axis number on its controller (used in controller scripts).</summary>
        int ID { get; }

        IMotionController MotionController { get; }

        double Acceleration { get; }

        double MaxVelocity { get; }

        double PositiveLimit { get; }

        double NegativeLimit { get; }

        bool Homed { get; }

        AxisStatus AxisStatus { get; }

        /// <summary>When set, a broken safety light grating stops the axis.</summary>
        bool ActiveSaftyGrating { get; set; }

        /// <summary>Set once the axis' 1D error table has been sent to the controller.</summary>
        bool Has1DMapping { get; set; }

        MotionState GetAxisState();

        /// <summary>Measured position.</summary>
        double GetPosition();

        double GetPosition(PositionType positionType);

        /// <summary>Starts a move to an absolute position; the handle completes when it is there.</summary>
        ZennenexHandle BeginMoveTo(double position);

        /// <summary>Coordinate to drive units; absolute adds the axis origin, otherwise only scales a distance.</summary>
        double C2D(double value, bool absolute);

        /// <summary>Drive units to coordinate (absolute position).</summary>
        double D2C(double value);

        /// <summary>1D dynamic compensation (drive units) at a drive position, interpolated from the table.</summary>
        double GetCompensate(double drivePosition);

        /// <summary>Sets the 1D compensation table: axis position -> error.</summary>
        void Set1DDynamicCompensation(Dictionary<double, double> table);

        /// <summary>Sets the move velocity; immediate also changes a move that is running.</summary>
        void SetVelocity(double velocity, bool immediate);

        /// <summary>Restores the move velocity to MaxVelocity.</summary>
        void SetMaxVelocity();
    }
}

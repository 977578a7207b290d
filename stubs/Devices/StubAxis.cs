// Stands in for one servo axis of the stage's motion controller (linear motor with encoder
// feedback, software limits, servo enable, homing and a 1D error-compensation table). Its
// settings come from the controller's entry in plugins.json; it moves only through its
// StubMotionController, which steps the position over time.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Kernal._3D;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Motion;

namespace Zennenex.Stubs.Devices
{
    public class StubAxis : IAxis
    {
        private double _velocity = double.NaN;
        private SortedList<double, double> _compensation = new SortedList<double, double>();

        #region settings

        public string Name { get; set; }

        public int ID { get; set; }

        /// <summary>mm/s².</summary>
        public double Acceleration { get; set; }

        /// <summary>mm/s.</summary>
        public double MaxVelocity { get; set; }

        public double PositiveLimit { get; set; }

        public double NegativeLimit { get; set; }

        /// <summary>Drive counts per mm.</summary>
        public double Scale { get; set; } = 1000;

        /// <summary>Drive position (counts) of coordinate 0.</summary>
        public double Origin { get; set; }

        /// <summary>Position (mm) the axis stands at after homing.</summary>
        public double HomePosition { get; set; }

        #endregion

        #region state

        [JsonIgnore]
        public IMotionController MotionController => Controller;

        [JsonIgnore]
        internal StubMotionController Controller { get; set; }

        /// <summary>The move that drives the axis now; null when it stands still.</summary>
        [JsonIgnore]
        internal StubMotionController.Motion Motion { get; set; }

        [JsonIgnore]
        public bool Homed { get; internal set; }

        [JsonIgnore]
        public bool ServoOn { get; internal set; }

        /// <summary>Set when a move failed (limit, servo off, grating); cleared by the next good move.</summary>
        [JsonIgnore]
        public bool Faulted { get; internal set; }

        [JsonIgnore]
        public AxisStatus AxisStatus => ServoOn && Homed && !Faulted ? AxisStatus.Normal : AxisStatus.Alarm;

        [JsonIgnore]
        public bool ActiveSaftyGrating { get; set; }

        [JsonIgnore]
        public bool Has1DMapping { get; set; }

        /// <summary>Encoder (feedback) position, mm.</summary>
        [JsonIgnore]
        internal double Feedback { get; set; }

        /// <summary>Target of the last move, mm.</summary>
        [JsonIgnore]
        internal double Command { get; set; }

        /// <summary>Move velocity used when a move gives none, mm/s.</summary>
        [JsonIgnore]
        public double Velocity => double.IsNaN(_velocity) ? MaxVelocity : _velocity;

        /// <summary>Raised on the move thread after each step: axis, position before, position after (mm).</summary>
        internal event Action<StubAxis, double, double> Moved;

        internal void RaiseMoved(double from, double to)
        {
            Moved?.Invoke(this, from, to);
        }

        #endregion

        #region IAxis

        public MotionState GetAxisState()
        {
            return ServoOn ? MotionState.ServoActive : MotionState.None;
        }

        public double GetPosition()
        {
            return Feedback;
        }

        public double GetPosition(PositionType positionType)
        {
            return positionType == PositionType.Command ? Command : Feedback;
        }

        public ZennenexHandle BeginMoveTo(double position)
        {
            if (Controller == null)
                return ZennenexHandle.StartNew(() => throw new InvalidOperationException(Name + " is not initialized"), Name);
            return Controller.BeginMove(new Dictionary<IAxis, double> { { this, position } });
        }

        public double C2D(double value, bool absolute)
        {
            return value * Scale + (absolute ? Origin : 0);
        }

        public double D2C(double value)
        {
            return (value - Origin) / Scale;
        }

        public double GetCompensate(double drivePosition)
        {
            var table = _compensation;
            if (table.Count == 0)
                return 0;
            var keys = table.Keys;
            if (drivePosition <= keys[0])
                return table.Values[0];
            if (drivePosition >= keys[keys.Count - 1])
                return table.Values[keys.Count - 1];
            var i = 1;
            while (keys[i] < drivePosition)
                i++;
            var k = (drivePosition - keys[i - 1]) / (keys[i] - keys[i - 1]);
            return table.Values[i - 1] + k * (table.Values[i] - table.Values[i - 1]);
        }

        public void Set1DDynamicCompensation(Dictionary<double, double> table)
        {
            _compensation = new SortedList<double, double>(table ?? new Dictionary<double, double>());
        }

        public void SetVelocity(double velocity, bool immediate)
        {
            _velocity = Math.Max(0, Math.Min(velocity, MaxVelocity));
            Controller?.VelocityChanged(this, immediate);
        }

        public void SetMaxVelocity()
        {
            SetVelocity(MaxVelocity, false);
        }

        #endregion

        #region sim inputs

        /// <summary>Sim input: switches the servo on or off. Off stops the axis and fails its running move.</summary>
        public void SetServo(bool on)
        {
            if (Controller != null)
                Controller.SetServo(this, on);
            else
                ServoOn = on;
        }

        #endregion

        public override string ToString()
        {
            return Name;
        }
    }
}

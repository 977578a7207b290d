// Stands in for the stage's motion controller (ACS-style multi-axis controller): homes and
// enables its axes, runs point-to-point moves of one or several axes together with a velocity
// and acceleration profile, stops them (halt, servo off), keeps the programs loaded into its
// buffers (1D/2D error-map scripts) and reports its light gratings clear.
// Time runs TimeScale times faster than wall time so that tests stay quick.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Alarm;

namespace Zennenex.Stubs.Devices
{
    public class StubMotionController : StubPlugin, IMotionController
    {
        /// <summary>A running move; Abort holds the reason when it was stopped.</summary>
        internal class Motion
        {
            public double Velocity;
            public string Abort;
        }

        private readonly object _sync = new object();
        private List<IAxis> _axes;

        #region settings

        /// <summary>The axes, from the settings.</summary>
        public List<StubAxis> Axes { get; set; } = new List<StubAxis>();

        /// <summary>Wall-time interval between position updates, ms.</summary>
        public int StepMs { get; set; } = 5;

        /// <summary>How much faster than wall time the axes run.</summary>
        public double TimeScale { get; set; } = 1;

        #endregion

        List<IAxis> IMotionController.Axes => _axes ?? (_axes = Axes.Cast<IAxis>().ToList());

        public override void Initialize()
        {
            if (Axes.Count == 0 || Axes.Any(a => string.IsNullOrEmpty(a.Name) || a.MaxVelocity <= 0 || a.Acceleration <= 0 || a.Scale == 0))
                throw new InvalidOperationException(Name + ": every axis needs a name, a max velocity, an acceleration and a scale");
            lock (_sync)
            {
                foreach (var axis in Axes)
                {
                    axis.Controller = this;
                    axis.ServoOn = true;
                    axis.Feedback = axis.Command = axis.HomePosition;
                    axis.Homed = true;
                    axis.Faulted = false;
                }
            }
            Initialized = true;
        }

        #region moves

        public ZennenexHandle BeginMove(IDictionary<IAxis, double> targets, double velocity = double.NaN)
        {
            var moves = targets.ToDictionary(t => t.Key, t => t.Value);
            return ZennenexHandle.StartNew(() => RunMove(moves, velocity), Name + " move " + string.Join(",", moves.Select(m => m.Key.Name + "=" + m.Value)));
        }

        /// <summary>Moves the axes along a straight line so that they arrive together.</summary>
        private void RunMove(Dictionary<IAxis, double> targets, double velocity)
        {
            var motion = new Motion { Velocity = velocity };
            var axes = new List<StubAxis>();
            var starts = new List<double>();
            var ends = new List<double>();
            lock (_sync)
            {
                foreach (var target in targets)
                {
                    if (!(target.Key is StubAxis axis) || axis.Controller != this)
                        throw new ArgumentException(target.Key?.Name + " is not an axis of " + Name);
                    var error = !axis.Homed ? "is not homed"
                        : !axis.ServoOn ? "servo is off"
                        : target.Value > axis.PositiveLimit || target.Value < axis.NegativeLimit || double.IsNaN(target.Value)
                            ? string.Format("target {0} is beyond the limits [{1}, {2}]", target.Value, axis.NegativeLimit, axis.PositiveLimit)
                        : null;
                    if (error != null)
                    {
                        axis.Faulted = true;
                        throw new InvalidOperationException(axis.Name + ": " + error);
                    }
                }
                foreach (var target in targets)
                {
                    var axis = (StubAxis)target.Key;
                    axis.Motion = motion;
                    axis.Command = target.Value;
                    axis.Faulted = false;
                    axes.Add(axis);
                    starts.Add(axis.Feedback);
                    ends.Add(target.Value);
                }
            }

            var length = Math.Sqrt(axes.Select((a, i) => Math.Pow(ends[i] - starts[i], 2)).Sum());
            var units = axes.Select((a, i) => length > 0 ? Math.Abs(ends[i] - starts[i]) / length : 0).ToList();
            var clock = Stopwatch.StartNew();
            var last = 0.0;
            double s = 0, v = 0;
            while (true)
            {
                var steps = new List<Tuple<StubAxis, double, double>>();
                lock (_sync)
                {
                    if (motion.Abort != null)
                        throw new InvalidOperationException(motion.Abort);
                    var owned = Enumerable.Range(0, axes.Count).Where(i => axes[i].Motion == motion).ToList();
                    if (owned.Count == 0)
                        break; // a newer move took every axis over
                    if (s >= length)
                    {
                        owned.ForEach(i => axes[i].Motion = null);
                        break;
                    }
                    var now = clock.Elapsed.TotalSeconds;
                    var dt = (now - last) * TimeScale;
                    last = now;

                    // Path velocity and acceleration: the axis that reaches its own limit first sets them.
                    // A move given its own velocity runs at it, within the axes' maxima.
                    var moving = owned.Where(i => units[i] > 0).ToList();
                    var vmax = double.IsNaN(motion.Velocity)
                        ? moving.Select(i => axes[i].Velocity / units[i]).DefaultIfEmpty(double.MaxValue).Min()
                        : Math.Min(motion.Velocity, moving.Select(i => axes[i].MaxVelocity / units[i]).DefaultIfEmpty(double.MaxValue).Min());
                    var amax = moving.Select(i => axes[i].Acceleration / units[i]).DefaultIfEmpty(double.MaxValue).Min();
                    v = Math.Min(vmax, Math.Min(v + amax * dt, Math.Sqrt(2 * amax * (length - s))));
                    s = Math.Min(length, s + v * dt);
                    foreach (var i in owned)
                    {
                        var from = axes[i].Feedback;
                        axes[i].Feedback = s >= length ? ends[i] : starts[i] + (ends[i] - starts[i]) * s / length;
                        steps.Add(Tuple.Create(axes[i], from, axes[i].Feedback));
                    }
                }
                foreach (var step in steps)
                    step.Item1.RaiseMoved(step.Item2, step.Item3);
                if (s < length)
                    System.Threading.Thread.Sleep(StepMs);
            }
        }

        /// <summary>Stops the moves that drive the axis; they fail with the reason.</summary>
        private void Stop(StubAxis axis, string reason)
        {
            var motion = axis.Motion;
            if (motion == null)
                return;
            motion.Abort = reason;
            foreach (var a in Axes.Where(a => a.Motion == motion))
            {
                a.Motion = null;
                a.Command = a.Feedback;
            }
        }

        internal void VelocityChanged(StubAxis axis, bool immediate)
        {
            lock (_sync)
            {
                // An immediate change makes the running move follow the axis velocity from now on.
                if (immediate && axis.Motion != null)
                    axis.Motion.Velocity = double.NaN;
            }
        }

        public void HaltAll()
        {
            lock (_sync)
            {
                foreach (var axis in Axes)
                    Stop(axis, axis.Name + " halted");
            }
            Log.Info(this, Name + " halt all");
        }

        #endregion

        #region gratings and buffers

        /// <summary>Nothing here breaks a light grating: every one is clear.</summary>
        public bool boolGrating(int axisId)
        {
            return true;
        }

        public void RunBuffer(int buffer, string program)
        {
            if (!Initialized)
                throw new InvalidOperationException(Name + " is not initialized");
            Log.Info(this, string.Format("{0} buffer {1} runs {2} lines", Name, buffer, (program ?? string.Empty).Split('\n').Length));
        }

        #endregion

        #region sim inputs

        internal void SetServo(StubAxis axis, bool on)
        {
            lock (_sync)
            {
                if (!on)
                {
                    Stop(axis, axis.Name + " servo off");
                    axis.Faulted = true;
                }
                axis.ServoOn = on;
            }
        }

        /// <summary>
        /// The emergency circuit opened: it cuts the drives' power, so every axis loses its servo,
        /// and the controller reports the emergency stop as an alarm, as its driver does.
        /// </summary>
        public void EmergencyStop()
        {
            foreach (var axis in Axes)
                axis.SetServo(false);
            AlarmHelper.Instance.Add(this, new AlarmInfo(1000, Name + "急停", AlarmLevel.D, AlarmRelease.Level2, null, Name));
        }

        #endregion
    }
}

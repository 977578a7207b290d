// Stands in for the position-synchronised pulse output (PEG) of the motion controller: it is
// programmed with trigger positions on an axis and fires one pulse each time the axis passes
// one of them. The pulses go to the cameras wired to that axis and, through the PEG switch,
// to the DLP controller (both stand-ins listen to PulseFired).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.Motion;

namespace Zennenex.Stubs.Devices
{
    public class StubPulseTrigger : StubPlugin, IPulseTrigger
    {
        /// <summary>One programmed trigger: its pulse positions (mm, in the order given) and what fired.</summary>
        public class TriggerSetup
        {
            internal double[] Sorted;
            internal bool[] Fired;

            public string AxisName { get; internal set; }

            /// <summary>Which call made it: Even, Random, RandomBound or Current.</summary>
            public string Kind { get; internal set; }

            public string BindName { get; internal set; }

            public double PulseOnTimeMs { get; internal set; }

            /// <summary>Pulse positions in coordinate units (mm).</summary>
            public IReadOnlyList<double> Positions { get; internal set; }

            /// <summary>Armed: pulses fire as the axis passes the positions.</summary>
            public bool Armed { get; internal set; }

            public int PulsesFired { get; internal set; }

            /// <summary>Set when a newer table for the same axis and bind name took its place.</summary>
            public bool Replaced { get; internal set; }
        }

        private readonly object _sync = new object();
        private readonly List<TriggerSetup> _setups = new List<TriggerSetup>();
        private readonly HashSet<StubAxis> _watched = new HashSet<StubAxis>();

        /// <summary>The axis the PEG output (to the DLPs) is routed to; null until SwitchPEG.</summary>
        [JsonIgnore]
        public IAxis PegAxis { get; private set; }

        /// <summary>Pulses fired since start.</summary>
        [JsonIgnore]
        public int PulseCount { get; private set; }

        /// <summary>Raised for each pulse: this trigger, the axis, the pulse position (mm).</summary>
        public event Action<StubPulseTrigger, IAxis, double> PulseFired;

        #region setup

        public void SetTrigger(IAxis axis, double pulseOnTimeMs, double pulseTotalTimeMs, double start, double end, double distance, bool single)
        {
            if (distance <= 0 || double.IsNaN(distance))
                throw new ArgumentException("trigger distance must be positive");
            // Pulses every distance from start toward end; as many as whole distances fit.
            var count = (int)Math.Floor(Math.Abs(end - start) / distance);
            var step = end >= start ? distance : -distance;
            var positions = Enumerable.Range(0, count).Select(k => start + k * step);
            AddSetup(axis, "Even", string.Empty, pulseOnTimeMs, positions, false);
        }

        public void SetRandomTrigger(IAxis axis, List<PointD> drivePositions, int multiple, double pulseOnTimeMs, double pulseTotalTimeMs)
        {
            var stub = Check(axis);
            // The table steps along one axis: Y unless only X changes along it.
            var useX = drivePositions.Select(p => p.Y).Distinct().Count() <= 1 && drivePositions.Select(p => p.X).Distinct().Count() > 1;
            var points = drivePositions.Select(p => stub.D2C(useX ? p.X : p.Y)).ToList();
            multiple = Math.Max(1, multiple);
            // Each stored point gives `multiple` pulses spread evenly up to the next point.
            var positions = new List<double>();
            for (var i = 0; i < points.Count; i++)
            {
                var next = i + 1 < points.Count ? points[i + 1] : points[i];
                for (var j = 0; j < multiple; j++)
                    positions.Add(points[i] + (next - points[i]) * j / multiple);
            }
            AddSetup(axis, "Random", string.Empty, pulseOnTimeMs, positions, false);
        }

        public void SetRandomTrigger(IAxis axis, double pulseOnTimeMs, List<double> positions, int firstIndex, int lastIndex, string bindName)
        {
            var stub = Check(axis);
            var chosen = positions.Where((p, i) => i >= firstIndex && i <= lastIndex).Select(p => stub.D2C(p));
            // Bound tables are armed at once (the fly-photo pass never calls StartTrigger).
            AddSetup(axis, "RandomBound", bindName ?? string.Empty, pulseOnTimeMs, chosen, true);
        }

        public void SetCurrentTrigger(IAxis axis, double pulseOnTimeMs, string bindName)
        {
            var stub = Check(axis);
            var setup = AddSetup(axis, "Current", bindName ?? string.Empty, pulseOnTimeMs, new[] { stub.GetPosition() }, false);
            lock (_sync)
            {
                setup.Fired[0] = true;
                setup.PulsesFired = 1;
                PulseCount++;
            }
            PulseFired?.Invoke(this, axis, setup.Positions[0]);
        }

        public List<PointD> GetRPositions(int zoneId, PointD[] drivePositions)
        {
            Check(null);
            // The error map sent to the controller is only recorded (see RunBuffer), so the
            // mapped positions are the positions themselves.
            return drivePositions.Select(p => new PointD(p.X, p.Y)).ToList();
        }

        private StubAxis Check(IAxis axis)
        {
            if (!Initialized)
                throw new InvalidOperationException(Name + " is not initialized");
            if (axis == null)
                return null;
            if (!(axis is StubAxis stub))
                throw new ArgumentException(axis.Name + " is not an axis of the stand-in controller");
            return stub;
        }

        private TriggerSetup AddSetup(IAxis axis, string kind, string bindName, double pulseOnTimeMs, IEnumerable<double> positions, bool armed)
        {
            var stub = Check(axis);
            var list = positions.ToArray();
            var setup = new TriggerSetup
            {
                AxisName = axis.Name,
                Kind = kind,
                BindName = bindName,
                PulseOnTimeMs = pulseOnTimeMs,
                Positions = list,
                Sorted = list.OrderBy(p => p).ToArray(),
                Fired = new bool[list.Length],
                Armed = armed
            };
            lock (_sync)
            {
                // A new table replaces the one the axis had under the same bind name.
                foreach (var old in _setups.Where(s => s.AxisName == axis.Name && s.BindName == bindName))
                {
                    old.Armed = false;
                    old.Replaced = true;
                }
                _setups.Add(setup);
                if (_watched.Add(stub))
                    stub.Moved += OnAxisMoved;
            }
            Log.Info(this, string.Format("{0} trigger on {1}: {2} pulses {3}", kind, axis.Name, list.Length, list.Length > 0 ? list[0] + ".." + list[list.Length - 1] : string.Empty));
            return setup;
        }

        #endregion

        #region run

        public void StartTrigger(IAxis axis)
        {
            Check(axis);
            lock (_sync)
            {
                _setups.Where(s => s.AxisName == axis.Name && !s.Replaced).ToList().ForEach(s => s.Armed = true);
            }
        }

        public void StopTrigger(IAxis axis, string bindName)
        {
            Check(axis);
            lock (_sync)
            {
                _setups.Where(s => s.AxisName == axis.Name && (string.IsNullOrEmpty(bindName) || s.BindName == bindName)).ToList().ForEach(s => s.Armed = false);
            }
        }

        public void SwitchPEG(IAxis axis)
        {
            Check(axis);
            PegAxis = axis;
        }

        /// <summary>Fires the pulses of the armed tables whose positions the axis passed in this step.</summary>
        private void OnAxisMoved(StubAxis axis, double from, double to)
        {
            if (from == to)
                return;
            var low = Math.Min(from, to);
            var high = Math.Max(from, to);
            var pulses = new List<double>();
            lock (_sync)
            {
                foreach (var setup in _setups.Where(s => s.Armed && s.AxisName == axis.Name))
                {
                    var i = Array.BinarySearch(setup.Sorted, low);
                    if (i < 0)
                        i = ~i;
                    while (i > 0 && setup.Sorted[i - 1] >= low)
                        i--;
                    var hits = new List<double>();
                    for (; i < setup.Sorted.Length && setup.Sorted[i] <= high; i++)
                    {
                        if (setup.Fired[i])
                            continue;
                        setup.Fired[i] = true;
                        setup.PulsesFired++;
                        hits.Add(setup.Sorted[i]);
                    }
                    // Pulses leave in the order the axis reaches them.
                    pulses.AddRange(to > from ? hits : hits.AsEnumerable().Reverse());
                }
                PulseCount += pulses.Count;
            }
            foreach (var position in pulses)
                PulseFired?.Invoke(this, axis, position);
        }

        #endregion
    }
}

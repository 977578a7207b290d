// Stand-in for the board that switches the marking LEDs (BLEDs): it keeps which are lit and how
// long each has burnt in total.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zennenex.Plugin.Common.Plugins.Electrolic.BLed;

namespace Zennenex.Stubs.Devices
{
    public class StubBLedController : StubPlugin, IBLedController
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, Stopwatch> _burn = new Dictionary<string, Stopwatch>();

        /// <summary>The BLEDs, from the settings.</summary>
        public List<BledInfo> Bleds { get; set; } = new List<BledInfo>();

        public override void Initialize()
        {
            if (Bleds.Select(b => b.Name).Distinct().Count() != Bleds.Count)
                throw new InvalidOperationException(Name + ": the BLEDs need distinct names");
            Bleds.ForEach(b => _burn[b.Name] = new Stopwatch());
            Initialized = true;
        }

        public void Open(string bledName, bool open)
        {
            lock (_lock)
            {
                if (!_burn.TryGetValue(bledName, out var watch))
                    throw new ArgumentException(Name + " has no BLED " + bledName);
                if (open) watch.Start(); else watch.Stop();
            }
        }
    }
}

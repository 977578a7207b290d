// Stand-in for the relay board whose normally-open relays report the supply voltage of the
// devices behind them (power-on check). The inputs come from the start program's `sim relay ...`.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Plugin.Common.Plugins.Electrolic.Relay;

namespace Zennenex.Stubs.Devices
{
    public class StubRelayController : StubPlugin, IRelayController
    {
        /// <summary>One watched relay input; Energized when its voltage is present.</summary>
        public class RelayInput
        {
            public string Name { get; set; }

            public bool Energized { get; set; }
        }

        private readonly object _lock = new object();

        [JsonProperty]
        public List<RelayInput> Inputs { get; private set; } = new List<RelayInput>();

        #region IPlugin

        public override void Initialize()
        {
            if (Inputs.GroupBy(i => i.Name).Any(g => g.Count() > 1))
                throw new InvalidDataException("relay input names must be unique");
            Initialized = true;
        }

        #endregion

        public bool JudgeSensor(ref string message)
        {
            lock (_lock)
            {
                if (!Initialized)
                {
                    message = Name + " not connected";
                    return false;
                }
                var off = Inputs.Where(i => !i.Energized).Select(i => i.Name).ToList();
                message = off.Count == 0 ? string.Empty : $"{Name}: no voltage on {string.Join(", ", off)}";
                return off.Count == 0;
            }
        }

        #region Sim inputs

        /// <summary>Voltage present (true) or missing (false) on the named relay input.</summary>
        public void SetInput(string name, bool energized)
        {
            lock (_lock)
            {
                var input = Inputs.FirstOrDefault(i => i.Name == name) ?? throw new System.ArgumentException("no relay input " + name);
                input.Energized = energized;
            }
        }

        #endregion
    }
}

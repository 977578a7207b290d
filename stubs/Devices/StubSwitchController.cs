// Stand-in for the machine's digital IO card: inputs (emergency button, Start and cancel buttons,
// fan feedback) and outputs (tower-light lamps, buzzer, vacuum, fans, line signals). Inputs come
// from the start program's `sim switch ...` command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;

namespace Zennenex.Stubs.Devices
{
    public class StubSwitchController : StubPlugin, ISwitchController
    {
        private readonly object _lock = new object();

        #region IPlugin

        public override void Initialize()
        {
            var twice = Switches.GroupBy(s => (s.SwitchType, s.PlatformName ?? string.Empty)).FirstOrDefault(g => g.Count() > 1);
            if (twice != null)
                throw new InvalidDataException($"switch {twice.Key.Item1} of '{twice.Key.Item2}' is listed twice");
            Initialized = true;
        }

        #endregion

        #region Settings

        /// <summary>Every input and output with its state at power-on.</summary>
        [JsonProperty]
        public List<SwitchInfo> Switches { get; private set; } = new List<SwitchInfo>();

        /// <summary>The switch types that are inputs; all others are outputs.</summary>
        [JsonProperty]
        public SwitchType InputTypes { get; private set; }

        #endregion

        #region ISwitchController

        public event EventHandler<SwitchControllerStatusChangedEventArgs> SwitchControllerStatusChanged;

        public bool IsOpen(SwitchType type)
        {
            lock (_lock)
            {
                return Switches.Any(s => (s.SwitchType & type) != 0 && s.Opened);
            }
        }

        public void OpenSwitch(SwitchType type, bool open)
        {
            Set(s => (s.SwitchType & type & ~InputTypes) != 0, open);
        }

        public void OpenSwitch(SwitchType type, string platformName, bool open)
        {
            Set(s => (s.SwitchType & type & ~InputTypes) != 0 && s.PlatformName == platformName, open);
        }

        /// <summary>Sets the matching switches and reports those that changed.</summary>
        private void Set(Func<SwitchInfo, bool> match, bool open)
        {
            List<SwitchInfo> changed;
            lock (_lock)
            {
                changed = Switches.Where(s => match(s) && s.Opened != open).ToList();
                changed.ForEach(s => s.Opened = open);
            }
            if (changed.Count > 0)
                SwitchControllerStatusChanged?.Invoke(this, new SwitchControllerStatusChangedEventArgs(changed));
        }

        #endregion

        #region Sim inputs

        /// <summary>
        /// Sets an input (a button press, the emergency button, fan feedback ...); platform is empty
        /// for machine-wide inputs. Raises SwitchControllerStatusChanged when the input changes.
        /// </summary>
        public void SetSwitch(SwitchType type, string platform, bool on)
        {
            platform = platform ?? string.Empty;
            lock (_lock)
            {
                if ((type & InputTypes) != type)
                    throw new ArgumentException($"{type} is not an input");
                if (!Switches.Any(s => s.SwitchType == type && (s.PlatformName ?? string.Empty) == platform))
                    throw new ArgumentException($"no switch {type} on '{platform}'");
            }
            Set(s => s.SwitchType == type && (s.PlatformName ?? string.Empty) == platform, on);
            // The emergency button is wired into the drives' emergency circuit: pressed (open
            // contact off) it stops the motion controllers.
            if (type == SwitchType.EmergencyButton && !on)
            {
                foreach (var motion in PluginHelper.QueryPlugins<IMotionController>().OfType<StubMotionController>())
                    motion.EmergencyStop();
            }
        }

        #endregion
    }
}

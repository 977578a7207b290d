using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Product.Plugin;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Switch
{
    /// <summary>
    /// Digital inputs and outputs of the machine (tower lights, buzzer, vacuum, fans, buttons ...).
    /// A SwitchType argument may combine several types; a call then applies to each of them.
    /// </summary>
    public interface ISwitchController : IPlugin
    {
        List<SwitchInfo> Switches { get; }

        /// <summary>True when any switch of the type(s) is open (on).</summary>
        bool IsOpen(SwitchType type);

        /// <summary>Sets the switches of the type(s) on every table.</summary>
        void OpenSwitch(SwitchType type, bool open);

        /// <summary>Sets the switches of the type(s) that belong to the named table.</summary>
        void OpenSwitch(SwitchType type, string platformName, bool open);

        /// <summary>Raised with the switches that changed state.</summary>
        event EventHandler<SwitchControllerStatusChangedEventArgs> SwitchControllerStatusChanged;
    }

    /// <summary>One input or output.</summary>
    public class SwitchInfo
    {
        public SwitchType SwitchType { get; set; }

        /// <summary>The table the switch belongs to; empty for machine-wide switches.</summary>
        public string PlatformName { get; set; }

        /// <summary>True when on (output set, or input active).</summary>
        public bool Opened { get; set; }

        /// <summary>Sets the output through the controller that holds the switch.</summary>
        public void Open(bool open)
        {
            PluginHelper.QueryPlugins<ISwitchController>().First(c => c.Switches.Contains(this)).OpenSwitch(SwitchType, PlatformName, open);
        }
    }

    public class SwitchControllerStatusChangedEventArgs : EventArgs
    {
        public SwitchControllerStatusChangedEventArgs(List<SwitchInfo> switches)
        {
            Switches = switches;
        }

        public List<SwitchInfo> Switches { get; }
    }
}

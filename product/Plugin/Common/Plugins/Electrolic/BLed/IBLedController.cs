using System.Collections.Generic;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.BLed
{
    /// <summary>The marking LEDs (BLEDs) that burn alignment marks into the resist of an inner layer's A side.</summary>
    public interface IBLedController : IPlugin
    {
        List<BledInfo> Bleds { get; }

        /// <summary>Switches the named BLED on or off.</summary>
        void Open(string bledName, bool open);
    }
}

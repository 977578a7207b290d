// Base of the device stand-ins: the IPlugin members PluginHelper sets from configs/plugins.json
// and reads. A stand-in with checks of its own overrides Initialize.
using Newtonsoft.Json;
using Zennenex.Plugin.Common;

namespace Zennenex.Stubs.Devices
{
    public abstract class StubPlugin : IPlugin
    {
        public string Name { get; set; }

        public bool Enable { get; set; }

        [JsonIgnore]
        public bool Initialized { get; protected set; }

        public virtual void Initialize()
        {
            Initialized = true;
        }
    }
}

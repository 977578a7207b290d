// Stand-in for the controller of the alignment cameras' lightings (own serial controller, or
// PLC outputs shared by the tables).
using System.Collections.Generic;
using Newtonsoft.Json;
using Zennenex.Kernal.Camera;
using Zennenex.Plugin.Common.Plugins.Electrolic.Lighting;

namespace Zennenex.Stubs.Devices
{
    public class StubLightingController : StubPlugin, ILightingController
    {
        [JsonProperty]
        public ControllerType controllerType { get; private set; }

        [JsonProperty]
        public List<LightingType> Lightings { get; private set; }
    }
}

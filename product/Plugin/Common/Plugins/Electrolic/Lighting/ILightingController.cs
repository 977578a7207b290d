using System.Collections.Generic;
using Zennenex.Kernal.Camera;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Lighting
{
    /// <summary>Controller of the camera lightings.</summary>
    public interface ILightingController : IPlugin
    {
        ControllerType controllerType { get; }

        /// <summary>The lightings it switches; null when none is configured.</summary>
        List<LightingType> Lightings { get; }
    }

    /// <summary>What hardware switches the lightings.</summary>
    public enum ControllerType
    {
        /// <summary>Own serial lighting controller.</summary>
        Serial = 0,
        /// <summary>Outputs of the PLC (shared by the tables).</summary>
        PLC = 1
    }
}

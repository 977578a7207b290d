using System;
using System.Collections.Generic;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Sensor
{
    /// <summary>A controller that reads sensors and reports new readings.</summary>
    public interface ISensorController : IPlugin
    {
        /// <summary>The sensors; null when the controller has none.</summary>
        List<ISensorInfo> Sensors { get; }

        /// <summary>Raised with the sensors whose readings were updated.</summary>
        event EventHandler<SensorControllerValueUpdatedEventArgs> SensorControllerValueUpdated;
    }
}

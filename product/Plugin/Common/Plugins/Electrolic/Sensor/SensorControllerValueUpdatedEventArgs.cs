/*
 * Carries the list of sensors with fresh readings to SensorControllerValueUpdated handlers; the
 * list is stored as given, not copied.
 */
using System;
using System.Collections.Generic;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Sensor
{
    public class SensorControllerValueUpdatedEventArgs : EventArgs
    {
        public SensorControllerValueUpdatedEventArgs(List<ISensorInfo> sensors)
        {
            Sensors = sensors;
        }

        /// <summary>The sensors with new readings.</summary>
        public List<ISensorInfo> Sensors { get; }
    }
}

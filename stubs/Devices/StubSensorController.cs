// Stand-in for the environment sensor controller (room temperature and humidity, chiller water,
// control room, vacuum gauges of the tables). Readings come from the start program's
// `sim sensor ...` command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Entities.Enums;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;

namespace Zennenex.Stubs.Devices
{
    public class StubSensorController : StubPlugin, ISensorController
    {
        /// <summary>One sensor; its reading is NaN (status Error) until it has one.</summary>
        public class StubSensorInfo : ISensorInfo
        {
            [JsonProperty]
            public int ID { get; private set; }

            [JsonProperty]
            public string Name { get; private set; }

            [JsonProperty]
            public SensorType SensorType { get; private set; }

            [JsonProperty]
            public string PlatformName { get; private set; } = string.Empty;

            [JsonProperty]
            public double Value { get; internal set; } = double.NaN;

            [JsonIgnore]
            public SensorStatus SensorStatus => double.IsNaN(Value) ? SensorStatus.Error : SensorStatus.Normal;

            [JsonProperty]
            public double PositiveLimit { get; private set; }

            [JsonProperty]
            public double NegativeLimit { get; private set; }

            public double Refresh()
            {
                return Value;
            }
        }

        [JsonProperty("Sensors")]
        private List<StubSensorInfo> _sensors = new List<StubSensorInfo>();

        #region IPlugin

        public override void Initialize()
        {
            if (_sensors.GroupBy(s => s.ID).Any(g => g.Count() > 1) || _sensors.GroupBy(s => s.Name).Any(g => g.Count() > 1))
                throw new InvalidDataException("sensor IDs and names must be unique");
            Initialized = true;
        }

        #endregion

        #region ISensorController

        [JsonIgnore]
        public List<ISensorInfo> Sensors => _sensors.Count == 0 ? null : _sensors.ConvertAll(s => (ISensorInfo)s);

        public event EventHandler<SensorControllerValueUpdatedEventArgs> SensorControllerValueUpdated;

        #endregion

        #region Sim inputs

        /// <summary>New readings of some sensors; the poll that follows reports every sensor with its last value.</summary>
        public void SetValues(IEnumerable<KeyValuePair<string, double>> readings)
        {
            foreach (var reading in readings)
            {
                var sensor = _sensors.FirstOrDefault(s => s.Name == reading.Key) ?? throw new ArgumentException("no sensor " + reading.Key);
                sensor.Value = reading.Value;
            }
            SensorControllerValueUpdated?.Invoke(this, new SensorControllerValueUpdatedEventArgs(Sensors));
        }

        #endregion
    }
}

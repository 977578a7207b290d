// Stands in for the temperature probe built into a device (a DLP light engine, a laser head):
// its reading comes from the device stand-in, which takes it from the sim command.
using Zennenex.Entities.Enums;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;

namespace Zennenex.Stubs.Devices
{
    public class StubTemperatureSensor : ISensorInfo
    {
        public StubTemperatureSensor(int id, string name, double negativeLimit, double positiveLimit)
        {
            ID = id;
            Name = name;
            NegativeLimit = negativeLimit;
            PositiveLimit = positiveLimit;
        }

        public int ID { get; }

        public string Name { get; }

        public SensorType SensorType => SensorType.Temperature;

        public string PlatformName => string.Empty;

        /// <summary>Last reading, °C; NaN until the first one.</summary>
        public double Value { get; internal set; } = double.NaN;

        public SensorStatus SensorStatus => double.IsNaN(Value) ? SensorStatus.Error : SensorStatus.Normal;

        public double PositiveLimit { get; }

        public double NegativeLimit { get; }

        public double Refresh()
        {
            return Value;
        }
    }
}

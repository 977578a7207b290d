using Zennenex.Entities.Enums;

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Sensor
{
    /// <summary>One sensor of a sensor controller.</summary>
    public interface ISensorInfo
    {
        int ID { get; }

        string Name { get; }

        SensorType SensorType { get; }

        /// <summary>The table the sensor belongs to; empty when it belongs to none.</summary>
        string PlatformName { get; }

        /// <summary>Last reading.</summary>
        double Value { get; }

        SensorStatus SensorStatus { get; }

        /// <summary>Alarm limits of the reading.</summary>
        double PositiveLimit { get; }

        double NegativeLimit { get; }

        /// <summary>Reads the sensor now and returns the reading (also stored in Value).</summary>
        double Refresh();
    }

    public enum SensorStatus
    {
        Normal = 0,
        /// <summary>No valid reading (disconnected or failed).</summary>
        Error = 1
    }
}

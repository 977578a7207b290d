// Stands in for the exposure laser (diode laser with its driver) that lights the DLP engines:
// it is switched on at a power or a driver current and off again, and reports its head
// temperature and accumulated on-time, which the sim command sets.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.Cameras.Align;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Laser;

namespace Zennenex.Stubs.Devices
{
    public class StubLaserController : StubPlugin, ILaserController
    {
        private readonly object _sync = new object();
        private StubTemperatureSensor _sensor;
        private double _usedSeconds;

        #region settings

        /// <summary>Highest output power, W.</summary>
        public double MaxPower { get; set; } = 100;

        /// <summary>Output power per ampere of driver current, W/A.</summary>
        public double PowerPerAmp { get; set; } = 10;

        /// <summary>Temperature alarm limits, °C.</summary>
        public double PositiveTemperature { get; set; } = 40;

        public double NegativeTemperature { get; set; } = 10;

        /// <summary>Head temperature until the sim sets another, °C.</summary>
        public double Temperature { get; set; } = double.NaN;

        #endregion

        [JsonIgnore]
        public bool IsOn { get; private set; }

        [JsonIgnore]
        public double CurrentPower { get; private set; }

        [JsonIgnore]
        public List<ISensorInfo> Sensors => _sensor == null ? null : new List<ISensorInfo> { _sensor };

        public event EventHandler<SensorControllerValueUpdatedEventArgs> SensorControllerValueUpdated;

        public event EventHandler<UsedTimeUpdateEventArgs> UsedTimeUpdated;

        public override void Initialize()
        {
            if (MaxPower <= 0 || PowerPerAmp <= 0)
                throw new InvalidOperationException(Name + ": max power and power per ampere must be positive");
            _sensor = new StubTemperatureSensor(0, Name + " temperature", NegativeTemperature, PositiveTemperature) { Value = Temperature };
            Initialized = true;
        }

        #region switching

        public void OpenLaserByPower(double power)
        {
            if (!Initialized)
                throw new InvalidOperationException(Name + " is not initialized");
            if (power < 0 || power > MaxPower || double.IsNaN(power))
                throw new ArgumentOutOfRangeException(nameof(power), string.Format("{0}: power {1} W is outside 0..{2} W", Name, power, MaxPower));
            lock (_sync)
            {
                IsOn = true;
                CurrentPower = power;
            }
            Log.Info(this, string.Format("{0} on at {1} W", Name, power));
        }

        public void OpenLaserByCurrent(double current)
        {
            OpenLaserByPower(current * PowerPerAmp);
        }

        public void CloseLaser()
        {
            lock (_sync)
            {
                IsOn = false;
                CurrentPower = 0;
            }
        }

        public double GetTotalTime()
        {
            return _usedSeconds;
        }

        public double GetPositiveTemperature()
        {
            return PositiveTemperature;
        }

        #endregion

        #region sim inputs

        /// <summary>Sim input: the head temperature the laser reads, °C.</summary>
        public void SetTemperature(double value)
        {
            Temperature = value;
            if (_sensor == null)
                return;
            _sensor.Value = value;
            SensorControllerValueUpdated?.Invoke(this, new SensorControllerValueUpdatedEventArgs(new List<ISensorInfo> { _sensor }));
        }

        /// <summary>Sim input: the accumulated on-time the laser reports, given in hours (it reports seconds).</summary>
        public void SetUsedHours(double hours)
        {
            _usedSeconds = hours * 3600;
            UsedTimeUpdated?.Invoke(this, new UsedTimeUpdateEventArgs(_usedSeconds));
        }

        #endregion
    }
}

using System;
using Newtonsoft.Json;
using Zennenex.CommonUI.Graph;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Motion;

namespace Zennenex.Product.Configuration
{
    /// <summary>Exposure (scan) settings, read from configs/exposure.json on first use.</summary>
    public class ExposureConfiguration
    {
        private static readonly Lazy<ExposureConfiguration> _instance = new Lazy<ExposureConfiguration>(() => SettingsFile.Load<ExposureConfiguration>("exposure.json"));

        public static ExposureConfiguration Instance => _instance.Value;

        [JsonProperty]
        public double ScanVelocity { get; private set; }

        [JsonProperty]
        public double MaxScanVelocity { get; private set; }

        /// <summary>Laser level outside dosage mode; the cycle opens the lasers with it as a driver current, A.</summary>
        [JsonProperty]
        public double ScanPower { get; private set; }

        [JsonProperty]
        public double LaserMaxPwer { get; private set; }

        /// <summary>Velocity and power follow the job's dosage when set.</summary>
        [JsonProperty]
        public bool DosageMode { get; private set; }

        /// <summary>Comma-separated maximum power of each laser channel.</summary>
        [JsonProperty]
        public string ChannelMinPower { get; private set; }

        [JsonProperty]
        public EnergyDistributeMode EnergyDistributeMode { get; private set; }

        [JsonProperty]
        public ScanDirection InitialDirection { get; private set; }

        [JsonProperty]
        public bool TwoWayEnable { get; private set; }

        [JsonProperty]
        public TriggerMode TriggerMode { get; private set; }

        [JsonProperty]
        public bool EnableAverageDmdRadio { get; private set; }

        [JsonProperty]
        public double DmdRadio { get; private set; }
    }
}

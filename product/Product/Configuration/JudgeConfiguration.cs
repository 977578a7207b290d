using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zennenex.Product.Configuration
{
    /// <summary>Limits the machine judges against, read from configs/judge.json on first use.</summary>
    public class JudgeConfiguration
    {
        private static readonly Lazy<JudgeConfiguration> _instance = new Lazy<JudgeConfiguration>(() => SettingsFile.Load<JudgeConfiguration>("judge.json"));

        public static JudgeConfiguration Instance => _instance.Value;

        [JsonProperty]
        public double EnvironmentTemperatureMin { get; private set; }

        [JsonProperty]
        public double EnvironmentTemperatureMax { get; private set; }

        [JsonProperty]
        public double EnvironmentHumidityThresholdMin { get; private set; }

        [JsonProperty]
        public double EnvironmentHumidityThresholdMax { get; private set; }

        /// <summary>Seconds between sensor refreshes.</summary>
        [JsonProperty]
        public int SensorRefreshDuration { get; private set; }

        [JsonProperty]
        public int InnerLayerMarkLimitNumber { get; private set; }

        [JsonProperty]
        public int OuterLayerMarkLimitNumber { get; private set; }

        /// <summary>Largest scale deviation accepted, in 1/10000 (5 accepts 1.0005).</summary>
        [JsonProperty]
        public double ScaleJudge { get; private set; }

        [JsonProperty]
        public int VaccumDelayTimeMs { get; private set; }

        [JsonProperty]
        public bool ValveAuto { get; set; }

        /// <summary>Vacuum reading (kPa) a table must stay below.</summary>
        [JsonProperty]
        public double ValveStandard { get; private set; }

        [JsonProperty]
        public PowerOffDelaySetting PowerOffDelay { get; private set; }

        /// <summary>Which sensors guard the vision power and how far the chiller may differ from the room.</summary>
        public class PowerOffDelaySetting
        {
            [JsonProperty]
            public List<int> SensorID { get; private set; } = new List<int>();

            [JsonProperty]
            public double IceLimitToEnvironment { get; private set; }
        }
    }
}

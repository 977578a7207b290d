using System;
using Newtonsoft.Json;
using Zennenex.Entities.ZennenexJob;

namespace Zennenex.Product.Configuration
{
    /// <summary>Settings of the online (line-connected) mode, read from configs/online.json on first use.</summary>
    public class OnlineConfiguration
    {
        private static readonly Lazy<OnlineConfiguration> _instance = new Lazy<OnlineConfiguration>(() => SettingsFile.Load<OnlineConfiguration>("online.json"));

        public static OnlineConfiguration Instance => _instance.Value;

        [JsonProperty]
        public bool OnlineMode { get; private set; }

        [JsonProperty]
        public bool SynchronizationFunc { get; private set; }

        [JsonProperty]
        public LayerSide OnlineFirstLayer { get; private set; }

        /// <summary>Online auto-refuse-exposure time (s): how long an online prompt waits; 0 skips the prompt.</summary>
        [JsonProperty]
        public int OnlineAutoNotExpTime { get; private set; }

        [JsonProperty]
        public bool NeedMeasure { get; set; }

        /// <summary>Boards measured before the scale is fixed.</summary>
        [JsonProperty]
        public double MeasureNum { get; private set; }

        /// <summary>PED (µm) above which an online board is cancelled.</summary>
        [JsonProperty]
        public double PEDProtectNum { get; private set; }
    }
}

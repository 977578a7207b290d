using System;
using Newtonsoft.Json;
using Zennenex.Entities.ZennenexExposure;

namespace Zennenex.Product.Configuration
{
    /// <summary>Machine-wide settings, read from configs/system.json on first use.</summary>
    public class SystemConfiguration
    {
        private static readonly Lazy<SystemConfiguration> _instance = new Lazy<SystemConfiguration>(() => SettingsFile.Load<SystemConfiguration>("system.json"));

        public static SystemConfiguration Instance => _instance.Value;

        private CalibMode _calibmode;

        /// <summary>Raised after Calibmode has changed to another value.</summary>
        public event EventHandler CalibModeChangeEventHandler;

        [JsonProperty]
        public string MachineName { get; private set; }

        [JsonProperty]
        public CalibMode Calibmode
        {
            get => _calibmode;
            set
            {
                if (_calibmode == value) return;
                _calibmode = value;
                CalibModeChangeEventHandler?.Invoke(this, EventArgs.Empty);
            }
        }

        [JsonProperty]
        public RunMode RunMode { get; set; }

        [JsonProperty]
        public ExposureXPos ExposureXPos { get; private set; }

        /// <summary>Pause between boards in continuous loop mode, in seconds.</summary>
        [JsonProperty]
        public double Boardtime { get; private set; }

        [JsonProperty]
        public bool DoorEnable { get; private set; }

        [JsonProperty]
        public bool PowerOnCheck { get; private set; }

        /// <summary>Hours between automatic calibrations; below 0.001 none run.</summary>
        [JsonProperty]
        public double AutoCalibrationInterval { get; set; }

        /// <summary>
        /// The environment list shows the room's temperature sensors (true) instead of the DLP
        /// engines, the lasers and the DMD probes (false).
        /// </summary>
        [JsonProperty]
        public bool ShowEnvTempData { get; private set; }

        /// <summary>Minutes the blower may stay disconnected before the alarm.</summary>
        [JsonProperty]
        public double BlowingDisconnectDuration { get; private set; }

        [JsonProperty]
        public double ScaleMeasureNumber { get; private set; }

        [JsonProperty("ShiftTime")]
        private DateTime _shiftTime;

        /// <summary>
        /// Start of the current production day's day shift (the configured time of day, today or,
        /// before that time, yesterday); the night shift begins 12 hours later.
        /// </summary>
        [JsonIgnore]
        public DateTime ShiftTime
        {
            get
            {
                var start = DateTime.Today + _shiftTime.TimeOfDay;
                return start > DateTime.Now ? start.AddDays(-1) : start;
            }
        }

        /// <summary>Idle minutes after which a new production record starts; negative disables.</summary>
        [JsonProperty]
        public int DurationIdeTime { get; private set; }
    }
}

using Newtonsoft.Json;

namespace Zennenex.CalibrationLib.FlyPhotoOffsetCalibration
{
    /// <summary>Calibration of the grab position offset when photographing marks on the fly.</summary>
    public class FlyPhotoOffsetCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string PlatFormName { get; private set; }

        /// <summary>Velocity of the alignment Y axis the calibration was made with.</summary>
        [JsonProperty]
        public double Speed { get; private set; }

        /// <summary>Number of photos between two calibrated entries.</summary>
        [JsonProperty]
        public int ExposureStep { get; private set; }

        /// <summary>Measured offset per photo count, written as "[count:vector]" entries.</summary>
        [JsonProperty]
        public string FlyCalidResults { get; private set; }

        /// <summary>Lower limit of the camera exposure time the calibration holds for.</summary>
        [JsonProperty]
        public double FlyPhotoExposureLower { get; private set; }

        /// <summary>Upper limit of the exposure time, and the highest photo count the offsets are extended to.</summary>
        [JsonProperty]
        public int FlyPhotoExposureUp { get; private set; }
    }
}

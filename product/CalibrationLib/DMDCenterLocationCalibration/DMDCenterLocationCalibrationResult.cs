using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib.DMDCenterLocationCalibration
{
    /// <summary>Position of a DMD's centre seen from a bottom camera.</summary>
    public class DMDCenterLocationCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public int DlpId { get; private set; }

        [JsonProperty]
        public string BotCameraName { get; private set; }

        [JsonProperty("Offset")]
        private double[] _offset = new double[2];

        /// <summary>Offset from the bottom camera centre to the DMD centre.</summary>
        public VectorD Offset => ToVector(_offset);
    }
}

using Newtonsoft.Json;

namespace Zennenex.CalibrationLib.DMDLensRatioCalibration
{
    /// <summary>Lens ratio and rotation of a DMD's projection on an exposure coordinate system.</summary>
    public class DMDLensRatioCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string CoordName { get; private set; }

        [JsonProperty]
        public int DlpID { get; private set; }

        [JsonProperty]
        public double LensRatio { get; private set; }

        /// <summary>Rotation of the projection, degrees.</summary>
        [JsonProperty]
        public double Angle { get; private set; }
    }
}

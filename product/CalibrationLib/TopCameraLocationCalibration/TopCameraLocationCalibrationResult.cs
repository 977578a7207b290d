/*
 * Holds the calibrated vector from a coordinate system's top camera to its bottom camera, stored
 * in JSON as an [x, y] array.
 */
using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib.TopCameraLocationCalibration
{
    /// <summary>Offset between a coordinate system's top camera and its bottom camera.</summary>
    public class TopCameraLocationCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string CoordName { get; private set; }

        [JsonProperty]
        public string TopCameraName { get; private set; }

        [JsonProperty]
        public string BotCameraName { get; private set; }

        [JsonProperty("TopCamToBotCCD")]
        private double[] _topCamToBotCCD = new double[2];

        /// <summary>
        /// Builds a new VectorD from the private array on each read; with no setter, the value
        /// comes only from deserialization.
        /// </summary>
        public VectorD TopCamToBotCCD => ToVector(_topCamToBotCCD);
    }
}

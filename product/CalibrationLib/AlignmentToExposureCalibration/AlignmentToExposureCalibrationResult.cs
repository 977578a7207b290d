using System.Collections.Generic;
using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib.AlignmentToExposureCalibration
{
    /// <summary>
    /// Maps exposure positions of a coordinate system to top-camera (alignment) positions: one
    /// matrix per calibrated region, and one global matrix for the whole stage.
    /// </summary>
    public class AlignmentToExposureCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string CoordName { get; private set; }

        [JsonProperty("DMD0ToTopCamBaseLocation")]
        private double[] _dmd0ToTopCamBaseLocation = new double[2];

        /// <summary>DMD 0 to top camera offset at calibration time.</summary>
        public VectorD DMD0ToTopCamBaseLocation => ToVector(_dmd0ToTopCamBaseLocation);

        [JsonProperty("Matrix")]
        private double[] _matrix;

        /// <summary>Global matrix, used outside Normal calibration mode.</summary>
        public Matrix Matrix => ToMatrix(_matrix);

        [JsonProperty]
        public List<AlignmentToExposure> Matrixs { get; private set; } = new List<AlignmentToExposure>();

        /// <summary>The matrix of one calibrated region (in locator-relative top camera positions).</summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class AlignmentToExposure
        {
            [JsonProperty("Region")]
            private double[] _region = new double[4];

            [JsonProperty("Matrix")]
            private double[] _matrix;

            public RectD Region => ToRect(_region);

            public Matrix Matrix => ToMatrix(_matrix);
        }
    }
}

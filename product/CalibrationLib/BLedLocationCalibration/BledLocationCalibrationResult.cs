using Newtonsoft.Json;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Camera;
using Zennenex.Product.Flow;

namespace Zennenex.CalibrationLib.BLedLocationCalibration
{
    /// <summary>Calibrated position of a B-LED (alignment light mark) and its supplementary light.</summary>
    public class BledLocationCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string BLedName { get; private set; }

        [JsonProperty]
        public string CoordName { get; private set; }

        /// <summary>The B-LED is checked by the camera before use.</summary>
        [JsonProperty]
        public bool CheBled { get; private set; }

        [JsonProperty]
        public LightingType LightType { get; private set; }

        [JsonProperty]
        public double ZFocus { get; private set; }

        [JsonProperty]
        public double Exposuretime { get; private set; }

        [JsonProperty]
        public double bledDiameter { get; private set; }

        [JsonProperty("bledLocation")]
        private double[] _bledLocation = new double[2];

        public PointD bledLocation => ToPoint(_bledLocation);

        [JsonProperty]
        public double bledSUpDiameter { get; private set; }

        [JsonProperty]
        public double bledSupExposureTime { get; private set; }

        [JsonProperty("bledSupLocation")]
        private double[] _bledSupLocation = new double[2];

        /// <summary>Supplementary light position in its alignment coordinate system.</summary>
        public PointD bledSupLocation => ToPoint(_bledSupLocation);

        [JsonProperty("BledSupOffset")]
        private double[] _bledSupOffset = new double[2];

        /// <summary>Measured minus nominal supplementary light position, in exposure coordinates.</summary>
        public VectorD BledSupOffset
        {
            set => _bledSupOffset = new[] { value.X, value.Y };
        }

        /// <summary>Writes the results of this type, this one included, back to their file.</summary>
        public void Save()
        {
            CalibrationResultHelper.Save(this);
        }
    }
}

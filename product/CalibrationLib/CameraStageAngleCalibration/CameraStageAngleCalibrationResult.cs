using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib.CameraStageAngleCalibration
{
    /// <summary>Relation between a top camera's pixels and the stage axes of its coordinate system.</summary>
    public class CameraStageAngleCalibrationResult : CalibrationResultBase
    {
        [JsonProperty]
        public string CameraName { get; private set; }

        [JsonProperty]
        public string CoordName { get; private set; }

        /// <summary>Pixel size on the object divided by the camera's pixel size.</summary>
        [JsonProperty]
        public double LensRatio { get; private set; }

        [JsonProperty("CCDcenter")]
        private double[] _ccdCenter = new double[2];

        /// <summary>Image centre mapped to axis units (CCD2Axis applied to the centre pixel).</summary>
        public PointD CCDcenter => ToPoint(_ccdCenter);

        [JsonProperty("CCD2Axis")]
        private double[] _ccd2Axis;

        /// <summary>Pixel to axis (mm) transform.</summary>
        public Matrix CCD2Axis => ToMatrix(_ccd2Axis);

        [JsonProperty("TransformMatrix")]
        private double[] _transformMatrix;

        /// <summary>Camera to stage rotation found by the calibration.</summary>
        public Matrix TransformMatrix => ToMatrix(_transformMatrix);
    }
}

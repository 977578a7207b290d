using Newtonsoft.Json;
using Zennenex.Kernal._2D;

namespace Zennenex.CalibrationLib
{
    /// <summary>
    /// Common part of the calibration results kept in configs/calibration/&lt;type name&gt;.json.
    /// In those files points and vectors are [x, y], rectangles [x, y, width, height] and matrices
    /// their 9 elements row by row.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class CalibrationResultBase
    {
        /// <summary>False marks a result that failed its check; such results are skipped when only valid ones are asked for.</summary>
        [JsonProperty]
        public bool Valid { get; private set; } = true;

        protected static PointD ToPoint(double[] v) => new PointD(v[0], v[1]);

        protected static VectorD ToVector(double[] v) => new VectorD(v[0], v[1]);

        protected static RectD ToRect(double[] v) => new RectD(v[0], v[1], v[2], v[3]);

        protected static Matrix ToMatrix(double[] v) => v == null ? null : new Matrix((double[])v.Clone());
    }
}

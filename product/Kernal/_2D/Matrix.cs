using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Zennenex.Kernal._2D
{
    /// <summary>
    /// A 3x3 homogeneous transform of the plane acting on column vectors:
    /// x' = (M11 x + M12 y + M13) / w, y' = (M21 x + M22 y + M23) / w, w = M31 x + M32 y + M33.
    /// Affine matrices keep the last row at 0 0 1; projective fits fill it.
    /// (A * B) applies B first, then A. Offset, Rotate and Scale return a new matrix that applies
    /// this one first and the named step after it, so chains read in the order they act.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Matrix
    {
        [JsonProperty("Storage")]
        private readonly double[] _m;

        /// <summary>The identity.</summary>
        public Matrix()
        {
            _m = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }

        /// <summary>Row-major values: 9 for a full matrix, 6 for the two affine rows.</summary>
        [JsonConstructor]
        public Matrix(double[] storage) : this()
        {
            if (storage == null || (storage.Length != 9 && storage.Length != 6))
                throw new ArgumentException("a matrix needs 6 or 9 values");
            Array.Copy(storage, _m, storage.Length);
        }

        public static Matrix CreateDefault() => new Matrix();

        #region elements
        public double M11 { get { return _m[0]; } set { _m[0] = value; } }

        public double M12 { get { return _m[1]; } set { _m[1] = value; } }

        public double M21 { get { return _m[3]; } set { _m[3] = value; } }

        public double M22 { get { return _m[4]; } set { _m[4] = value; } }

        /// <summary>A copy of the nine values, row by row: [M11 M12 M13 M21 M22 M23 M31 M32 M33].</summary>
        public double[] Storage => (double[])_m.Clone();

        /// <summary>Length of the image of the X unit vector (first column).</summary>
        public double ScaleX => Math.Sqrt(_m[0] * _m[0] + _m[3] * _m[3]);

        /// <summary>Length of the image of the Y unit vector (second column).</summary>
        public double ScaleY => Math.Sqrt(_m[1] * _m[1] + _m[4] * _m[4]);
        #endregion

        #region products
        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new double[9];
            for (var i = 0; i < 3; i++)
                for (var j = 0; j < 3; j++)
                    r[i * 3 + j] = a._m[i * 3] * b._m[j] + a._m[i * 3 + 1] * b._m[3 + j] + a._m[i * 3 + 2] * b._m[6 + j];
            return new Matrix(r);
        }

        /// <summary>Appends m: the result applies this matrix first, then m (m * this).</summary>
        public Matrix Multiply(Matrix m) => m * this;

        /// <summary>this * m: the result applies m first, then this matrix.</summary>
        public Matrix Multipy(Matrix m) => this * m;
        #endregion

        #region appended steps
        public Matrix Offset(double dx, double dy) => new Matrix(new double[] { 1, 0, dx, 0, 1, dy, 0, 0, 1 }) * this;

        public Matrix Offset(VectorD v) => Offset(v.X, v.Y);

        /// <summary>Counter-clockwise rotation by angle (radians) about the origin.</summary>
        public Matrix Rotate(double angle)
        {
            var c = Math.Cos(angle);
            var s = Math.Sin(angle);
            return new Matrix(new double[] { c, -s, 0, s, c, 0, 0, 0, 1 }) * this;
        }

        /// <summary>Counter-clockwise rotation by angle (radians) about center.</summary>
        public Matrix Rotate(double angle, PointD center) => Offset(-center.X, -center.Y).Rotate(angle).Offset(center.X, center.Y);

        public Matrix Scale(double sx, double sy) => new Matrix(new double[] { sx, 0, 0, 0, sy, 0, 0, 0, 1 }) * this;

        /// <summary>Scales about the point (cx, cy), which stays fixed.</summary>
        public Matrix Scale(double sx, double sy, double cx, double cy) => Offset(-cx, -cy).Scale(sx, sy).Offset(cx, cy);
        #endregion

        #region mapping
        public Matrix Invert()
        {
            var m = _m;
            var c00 = m[4] * m[8] - m[5] * m[7];
            var c01 = m[5] * m[6] - m[3] * m[8];
            var c02 = m[3] * m[7] - m[4] * m[6];
            var det = m[0] * c00 + m[1] * c01 + m[2] * c02;
            if (det == 0 || double.IsNaN(det))
                throw new InvalidOperationException("the matrix cannot be inverted: " + this);
            return new Matrix(new[]
            {
                c00 / det, (m[2] * m[7] - m[1] * m[8]) / det, (m[1] * m[5] - m[2] * m[4]) / det,
                c01 / det, (m[0] * m[8] - m[2] * m[6]) / det, (m[2] * m[3] - m[0] * m[5]) / det,
                c02 / det, (m[1] * m[6] - m[0] * m[7]) / det, (m[0] * m[4] - m[1] * m[3]) / det
            });
        }

        public PointD Transform(PointD p)
        {
            var w = _m[6] * p.X + _m[7] * p.Y + _m[8];
            return new PointD((_m[0] * p.X + _m[1] * p.Y + _m[2]) / w, (_m[3] * p.X + _m[4] * p.Y + _m[5]) / w);
        }

        /// <summary>The bounding box of the four mapped corners.</summary>
        public RectD Transform(RectD r)
        {
            var corners = new[] { r.BottomLeft, new PointD(r.Right, r.Bottom), r.TopRight, new PointD(r.Left, r.Top) }.Select(Transform).ToList();
            return new RectD(new PointD(corners.Min(c => c.X), corners.Min(c => c.Y)), new PointD(corners.Max(c => c.X), corners.Max(c => c.Y)));
        }
        #endregion

        public override string ToString()
        {
            var v = _m.Select(d => d.ToString("0.#########", CultureInfo.InvariantCulture)).ToArray();
            return string.Format("[{0},{1},{2};{3},{4},{5};{6},{7},{8}]", v);
        }
    }
}

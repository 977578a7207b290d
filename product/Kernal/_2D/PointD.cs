using System.Globalization;
using Newtonsoft.Json;
using Zennenex.Product;

namespace Zennenex.Kernal._2D
{
    /// <summary>
    /// A point in a 2D coordinate system (mm on the stage, pixels in an image). Equal when X and Y
    /// are equal. ToString carries no braces, so a point can be embedded in a format string.
    /// </summary>
    public class PointD
    {
        public PointD()
        {
        }

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public static PointD Zero => new PointD(0, 0);

        [JsonIgnore]
        public bool IsZero => X == 0 && Y == 0;

        #region operators
        public static VectorD operator -(PointD a, PointD b) => new VectorD(a.X - b.X, a.Y - b.Y);

        public static PointD operator +(PointD p, VectorD v) => new PointD(p.X + v.X, p.Y + v.Y);

        public static PointD operator -(PointD p, VectorD v) => new PointD(p.X - v.X, p.Y - v.Y);

        public static PointD operator *(PointD p, double k) => new PointD(p.X * k, p.Y * k);
        #endregion

        #region methods
        public double GetDistance(PointD p) => (this - p).Length;

        /// <summary>The coordinate along the axis; a 2D point has no Z, so Z reads Y like the trigger axis choice.</summary>
        public double GetPostion(AxisType axis) => axis == AxisType.X ? X : Y;

        public PointD Offset(double dx, double dy) => new PointD(X + dx, Y + dy);

        public PointD Offset(PointD p) => new PointD(X + p.X, Y + p.Y);

        public VectorD ToVector() => new VectorD(X, Y);

        public string DecimalPoint(int digits) => Format(X, Y, digits);

        /// <summary>"x,y", readable by VectorD.Parse.</summary>
        public string ToText() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);

        public string ToJson() => JsonConvert.SerializeObject(this);
        #endregion

        internal static string Format(double x, double y, int digits)
        {
            var f = "F" + digits;
            return "(" + x.ToString(f, CultureInfo.InvariantCulture) + "," + y.ToString(f, CultureInfo.InvariantCulture) + ")";
        }

        public override bool Equals(object obj) => obj is PointD p && p.X == X && p.Y == Y;

        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }
}

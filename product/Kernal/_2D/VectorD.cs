/*
 * A mutable 2D displacement with arithmetic operators, cross product, text parsing and in-place
 * normalisation. It pairs with PointD: subtracting two points yields a VectorD, and ToPointD turns
 * one back. Equality compares exact doubles, so vectors that differ only by rounding are unequal.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Zennenex.Kernal._2D
{
    /// <summary>A displacement in 2D. Equal when X and Y are equal.</summary>
    public class VectorD
    {
        public VectorD()
        {
        }

        public VectorD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// Returns a new zero vector on each read, so callers can change or Normalize it without
        /// sharing state.
        /// </summary>
        public static VectorD Empty => new VectorD(0, 0);

        [JsonIgnore]
        public bool IsEmpty => X == 0 && Y == 0;

        [JsonIgnore]
        public double Length => Math.Sqrt(X * X + Y * Y);

        #region operators
        public static VectorD operator +(VectorD a, VectorD b) => new VectorD(a.X + b.X, a.Y + b.Y);

        public static VectorD operator -(VectorD a, VectorD b) => new VectorD(a.X - b.X, a.Y - b.Y);

        public static VectorD operator -(VectorD v) => new VectorD(-v.X, -v.Y);

        /// <summary>
        /// Divides each component; k = 0 gives infinities or NaN as IEEE doubles do, not an
        /// exception.
        /// </summary>
        public static VectorD operator /(VectorD v, double k) => new VectorD(v.X / k, v.Y / k);
        #endregion

        #region methods
        /// <summary>Z of the 3D cross product: positive when b turns counter-clockwise from a.</summary>
        public static double CrossProduct(VectorD a, VectorD b) => a.X * b.Y - a.Y * b.X;

        /// <summary>Reads "x,y" with optional brackets and spaces, e.g. "(0.1, -0.2)".</summary>
        public static VectorD Parse(string text)
        {
            // Trims bracket characters only from the ends, then splits on comma or semicolon;
            // "[1;2]" gives parts "1" and "2", while "1,2,3" gives three parts and is rejected.
            var parts = text.Trim().Trim('(', ')', '[', ']', '{', '}').Split(new[] { ',', ';' });
            if (parts.Length != 2)
                throw new FormatException("not a vector: " + text);
            // Invariant culture means the decimal separator is always '.'; a non-numeric part
            // throws FormatException from double.Parse.
            return new VectorD(double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture));
        }

        /// <summary>Scales this vector to length 1; a zero vector stays zero.</summary>
        public void Normalize()
        {
            var l = Length;
            // Guards the division, since 0/0 would turn X and Y into NaN.
            if (l == 0) return;
            X /= l;
            Y /= l;
        }

        public PointD ToPointD() => new PointD(X, Y);

        public string DecimalPoint(int digits) => PointD.Format(X, Y, digits);
        #endregion

        public override bool Equals(object obj) => obj is VectorD v && v.X == X && v.Y == Y;

        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }
}

/*
 * A mutable width-and-height pair with exact value equality and invariant-culture text forms;
 * Empty builds a new zero size on each read, so changing one does not affect another caller.
 */
using System.Globalization;

namespace Zennenex.Kernal._2D
{
    /// <summary>Width and height of a 2D extent.</summary>
    public class SizeD
    {
        public SizeD()
        {
        }

        public SizeD(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public static SizeD Empty => new SizeD(0, 0);

        /// <summary>
        /// Uses PointD's bracketed fixed-digit format, e.g. width 2.5, height 10 with digits 1
        /// gives "(2.5,10.0)".
        /// </summary>
        public string DecimalPoint(int digits) => PointD.Format(Width, Height, digits);

        /// <summary>"width,height".</summary>
        public string ToText() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", Width, Height);

        public override bool Equals(object obj) => obj is SizeD s && s.Width == Width && s.Height == Height;

        public override int GetHashCode() => Width.GetHashCode() * 397 ^ Height.GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(W={0},H={1})", Width, Height);
    }
}

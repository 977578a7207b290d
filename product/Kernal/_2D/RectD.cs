using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Zennenex.Kernal._2D
{
    /// <summary>
    /// An axis-aligned rectangle with Y pointing up: (X, Y) is the bottom-left corner, Top is
    /// Y + Height. Equal when location and size are equal.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RectD
    {
        public RectD()
        {
        }

        public RectD(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>Spans two opposite corners given in any order.</summary>
        public RectD(PointD corner1, PointD corner2)
            : this(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), Math.Abs(corner2.X - corner1.X), Math.Abs(corner2.Y - corner1.Y))
        {
        }

        public RectD(PointD location, SizeD size)
            : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        #region properties
        [JsonProperty]
        public double X { get; set; }

        [JsonProperty]
        public double Y { get; set; }

        [JsonProperty]
        public double Width { get; set; }

        [JsonProperty]
        public double Height { get; set; }

        public PointD Location
        {
            get { return new PointD(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        public SizeD Size => new SizeD(Width, Height);

        public double Left => X;

        public double Right => X + Width;

        public double Bottom => Y;

        public double Top => Y + Height;

        public PointD BottomLeft => new PointD(Left, Bottom);

        public PointD TopRight => new PointD(Right, Top);

        public double CenterX => X + Width / 2;

        public double CenterY => Y + Height / 2;

        public PointD Center => new PointD(CenterX, CenterY);
        #endregion

        #region methods
        /// <summary>Edges count as inside.</summary>
        public bool Contains(PointD p) => p.X >= Left && p.X <= Right && p.Y >= Bottom && p.Y <= Top;

        public RectD Copy() => new RectD(X, Y, Width, Height);

        /// <summary>The bounding box of this rectangle mapped by the matrix.</summary>
        public RectD TransformMatrix(Matrix matrix) => matrix.Transform(this);

        /// <summary>A rectangle of the job's region size at this rectangle's location.</summary>
        public RectD FromJobRect(double height, double width) => new RectD(X, Y, width, height) { FileName = FileName };
        #endregion

        #region exposure region
        /// <summary>Graphics file exposed in this rectangle when it is an exposure region; null otherwise.</summary>
        public string FileName { get; set; }

        /// <summary>The rectangle itself, as the region of an exposure region.</summary>
        public RectD Region => this;
        #endregion

        public override bool Equals(object obj) => obj is RectD r && r.X == X && r.Y == Y && r.Width == Width && r.Height == Height;

        public override int GetHashCode() => ((X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Width.GetHashCode()) * 397 ^ Height.GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(X={0},Y={1},W={2},H={3})", X, Y, Width, Height);
    }
}

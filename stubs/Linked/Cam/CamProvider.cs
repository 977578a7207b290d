// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common): one loaded layer. It keeps the
// shapes, places them with the alignment matrices, and cuts them to the DLP strips.
using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;

namespace Zennenex.Cam.Common.Logic.CamProvider
{
    /// <summary>
    /// Rasterises nothing: shapes are kept as axis-aligned rectangles centred on their X and Y.
    /// Transform maps each outline by the matrix of the region that contains its centre, or else
    /// the nearest region, adding four frame bands when Frame is positive. CutStrip only counts the
    /// placed outlines and texts whose bounding boxes overlap the strip, and sizes the grid as the
    /// strip in µm over Resolution, so a 2 mm strip at resolution 5 gives 400 columns. Polarity and
    /// BitDepth are only stored.
    /// </summary>
    internal class CamProvider : ICamProvider
    {
        private readonly object _sync = new object();
        private readonly RectD _bounds;
        private readonly List<CamShape> _shapes;
        // Placed outlines (mm, board coordinates): the shapes, then the frame sides, then the texts.
        private List<PointD[]> _placed;
        private readonly List<PointD[]> _textPlaced = new List<PointD[]>();
        private bool _disposed;

        public CamProvider(string filePath, double width, double height, List<CamShape> shapes)
        {
            FilePath = filePath;
            _bounds = new RectD(0, 0, width, height);
            _shapes = shapes;
            _placed = shapes.Select(s => Corners(s.X - s.Width / 2, s.Y - s.Height / 2, s.Width, s.Height)).ToList();
        }

        public string FilePath { get; }

        public GraphPolarity Polarity { get; private set; }

        public double Frame { get; private set; }

        public float Resolution { get; private set; } = 5;

        public int BitDepth { get; private set; } = 8;

        public void SetPolarity(GraphPolarity polarity) => Polarity = polarity;

        public void SetFrame(double indentValue) => Frame = Math.Max(0, indentValue);

        public void SetExposeParams(float resolution, int bitDepth)
        {
            if (resolution <= 0 || bitDepth <= 0)
                throw new ArgumentOutOfRangeException(nameof(resolution), "resolution and bit depth must be positive");
            Resolution = resolution;
            BitDepth = bitDepth;
        }

        public void Transform(IDictionary<(RectD, RectD), Matrix> transforms)
        {
            var regions = transforms.Where(t => t.Value != null).ToList();
            if (regions.Count == 0)
                throw new ArgumentException("no region has a matrix");
            lock (_sync)
            {
                CheckAlive();
                var outlines = _shapes.Select(s => Corners(s.X - s.Width / 2, s.Y - s.Height / 2, s.Width, s.Height)).ToList();
                if (Frame > 0)
                {
                    // The frame: four bands of the indent width along the edges of the graphics.
                    outlines.Add(Corners(_bounds.Left - Frame, _bounds.Bottom - Frame, _bounds.Width + Frame * 2, Frame));
                    outlines.Add(Corners(_bounds.Left - Frame, _bounds.Top, _bounds.Width + Frame * 2, Frame));
                    outlines.Add(Corners(_bounds.Left - Frame, _bounds.Bottom, Frame, _bounds.Height));
                    outlines.Add(Corners(_bounds.Right, _bounds.Bottom, Frame, _bounds.Height));
                }
                // A shape takes the matrix of the geometry region holding its centre, else the nearest.
                _placed = outlines.Select(o =>
                {
                    var c = new PointD(o.Average(p => p.X), o.Average(p => p.Y));
                    var m = regions.FirstOrDefault(r => r.Key.Item1 != null && r.Key.Item1.Contains(c));
                    if (m.Value == null)
                        m = regions.OrderBy(r => r.Key.Item1 == null ? double.MaxValue : r.Key.Item1.Center.GetDistance(c)).First();
                    return o.Select(p => m.Value.Transform(p)).ToArray();
                }).ToList();
            }
        }

        public IList<PointD> GetAuxiliaryTextRegion(string content, int auxiliaryType, PointD location, double fontSize, string fontName, Matrix matrix)
        {
            // Text runs 0.6 of the font size a character; barcodes and QR codes take a square.
            var width = auxiliaryType == 0 ? (content ?? string.Empty).Length * fontSize * 0.6 : fontSize * 4;
            var height = auxiliaryType == 0 ? fontSize : fontSize * 4;
            return Corners(location.X, location.Y, width, height).Select(p => matrix.Transform(p)).ToList();
        }

        public void SetAuxiliaryText(string content, int auxiliaryType, int polarity, PointD location, double fontSize, string fontName, Matrix matrix)
        {
            lock (_sync)
            {
                CheckAlive();
                // The text is worked in µm; it is kept placed in mm like the shapes.
                _textPlaced.Add(GetAuxiliaryTextRegion(content, auxiliaryType, location, fontSize, fontName, matrix).Select(p => p * 0.001).ToArray());
            }
        }

        public StripRaster CutStrip(StripInfo strip)
        {
            lock (_sync)
            {
                CheckAlive();
                var r = strip.RasteRect;
                var count = _placed.Concat(_textPlaced).Count(o =>
                    o.Max(p => p.X) >= r.Left && o.Min(p => p.X) <= r.Right && o.Max(p => p.Y) >= r.Bottom && o.Min(p => p.Y) <= r.Top);
                return new StripRaster
                {
                    Columns = (int)Math.Ceiling(r.Width * 1000 / Resolution),
                    Rows = (int)Math.Ceiling(r.Height * 1000 / Resolution),
                    Shapes = count
                };
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
            }
        }

        private void CheckAlive()
        {
            if (_disposed)
                throw new ObjectDisposedException(FilePath);
        }

        private static PointD[] Corners(double x, double y, double w, double h)
        {
            return new[] { new PointD(x, y), new PointD(x + w, y), new PointD(x + w, y + h), new PointD(x, y + h) };
        }
    }
}

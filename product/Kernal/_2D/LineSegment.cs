namespace Zennenex.Kernal._2D
{
    /// <summary>A straight segment from ptStart to ptEnd.</summary>
    public class LineSegment
    {
        public LineSegment(PointD start, PointD end)
        {
            ptStart = start;
            ptEnd = end;
        }

        public PointD ptStart { get; set; }

        public PointD ptEnd { get; set; }
    }
}

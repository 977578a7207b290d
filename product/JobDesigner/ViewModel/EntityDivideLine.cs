using Zennenex.Database;

namespace Zennenex.JobDesigner.ViewModel
{
    /// <summary>
    /// A partition line drawn in the job designer: LineFlag 0 is a horizontal line at PointY
    /// (row boundary), 1 a vertical line at PointX (column boundary). LayerId 0 means the line is
    /// shared by all layers of the job.
    /// </summary>
    public class EntityDivideLine : IDbEntity
    {
        public int ID { get; set; }
        public int JobId { get; set; }
        public int LayerId { get; set; }
        public int LineFlag { get; set; }
        public double PointX { get; set; }
        public double PointY { get; set; }
    }
}

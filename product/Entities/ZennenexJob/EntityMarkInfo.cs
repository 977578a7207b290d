using Zennenex.Database;

namespace Zennenex.Entities.ZennenexJob
{
    /// <summary>
    /// An alignment mark of a job (LayerId 0: shared by all layers) or of one layer; centre and
    /// size in mm in graphics coordinates.
    /// </summary>
    public class EntityMarkInfo : IDbEntity
    {
        public int ID { get; set; }
        public int JobId { get; set; }
        public int LayerId { get; set; }
        public string Name { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// A MarkType value (single circle, multi circle ...).
        /// </summary>
        public int MarkType { get; set; }
        public int CircleNumber { get; set; } = 1;

        /// <summary>
        /// 1-based partition the mark belongs to.
        /// </summary>
        public int SplitAreaNum { get; set; } = 1;
    }
}

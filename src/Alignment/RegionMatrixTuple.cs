using Zennenex.Entities;
using Zennenex.Kernal._2D;
using Zennenex.Product;
using static Zennenex.Entities.ZennenexJob.ProductMap.Constant;

namespace Zennenex.Services.Alignment
{
    /// <summary>
    /// 区域-矩阵的容器
    /// </summary>
    public class RegionMatrixTuple
    {
        /// <summary>
        /// Holds a region together with its matrix; GetRegionMarks fills the members with an
        /// initializer.
        /// </summary>
        public RegionMatrixTuple(RectD region, Matrix matrix)
        {
            Region = region;
            DefaultMatrix = matrix;
        }
        public RegionMatrixTuple() { }
        public string FileName { get; set; }
        public RectD Region { get; set; }
        public Matrix DefaultMatrix { get; set; }
        public Matrix InvertDefaultMatrix { get; set; }
        public Matrix Matrix => DefaultMatrix;
    }
}

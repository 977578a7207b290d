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
        /// Holds a region together with its matrix; both are fixed once constructed.
        /// </summary>
        public RegionMatrixTuple(RectD region, Matrix matrix)
        {
            Region = region;
            Matrix = matrix;
        }
        public RectD Region { get; }
        public Matrix Matrix { get; }
    }
}

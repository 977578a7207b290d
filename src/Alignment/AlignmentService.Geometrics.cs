using System.Collections.Generic;
using Zennenex.Kernal._2D;
using Zennenex.Product;
using Zennenex.Product.Configuration;

namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// 各平台的图形区域：固定涨缩以它的中心为基准
        /// </summary>
        private readonly IDictionary<ITableConfiguration, RectD> GeometricsMap = new Dictionary<ITableConfiguration, RectD>();

        /// <summary>
        /// Fills GeometricsMap with each table's graphics region, as TransformScaleToOnlineItem
        /// reads it from the table.
        /// </summary>
        private void FillGeometricsMap()
        {
            lock (GeometricsMap)
            {
                foreach (var table in TableManager.Instance.Tables)
                {
                    GeometricsMap[table] = table.Geometrics;
                }
            }
        }
    }
}

// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common): what cutting one strip gives,
// the raster size and the shapes that fall in it.
namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public class StripRaster
    {
        public int Columns { get; set; }

        public int Rows { get; set; }

        /// <summary>Shapes (and frame sides and texts) that touch the strip.</summary>
        public int Shapes { get; set; }
    }
}

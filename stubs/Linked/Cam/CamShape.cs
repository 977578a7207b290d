// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common): one flash or region of a layer's
// parsed geometry file (mm, layer coordinates); a circle has Width = Height = its diameter.
namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public class CamShape
    {
        /// <summary>"Rect" or "Circle".</summary>
        public string Kind { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}

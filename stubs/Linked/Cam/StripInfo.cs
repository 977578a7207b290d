// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common): one strip of the raster that a
// DLP engine exposes in one scan; its handle is set once the strip has been cut and taken.
using Zennenex.Entities;
using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Plugins.DLP;

namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public class StripInfo
    {
        public StripInfo(IDlp dlp, int stripIndex)
        {
            DLP = dlp;
            StripIndex = stripIndex;
            Handle = new CancelableHandle(string.Format("strip {0}-{1}", dlp.ID, stripIndex));
        }

        public IDlp DLP { get; }

        public int StripIndex { get; }

        public CancelableHandle Handle { get; }

        public RectD RasteRect { get; set; }

        public ScanDirection ScanDirection { get; set; }

        /// <summary>Moves the raster rectangle by the vector.</summary>
        public void Offset(VectorD v)
        {
            RasteRect = new RectD(RasteRect.Location + v, RasteRect.Size);
        }
    }
}

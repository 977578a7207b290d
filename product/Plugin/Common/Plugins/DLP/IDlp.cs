using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Product.Flow;

namespace Zennenex.Plugin.Common.Plugins.DLP
{
    /// <summary>
    /// One light engine (DMD) of a DLP controller. Lengths are in mm unless noted.
    /// </summary>
    public interface IDlp
    {
        int ID { get; }

        string Name { get; }

        bool IsConnected { get; }

        /// <summary>The laser/LED that lights this engine; null when it has none.</summary>
        ILaserController LaserController { get; }

        /// <summary>Size of the projected image (facula) on the board.</summary>
        SizeD FaculaBoundingBoxSize { get; }

        /// <summary>Width of the triangular overlap that neighbouring strips share.</summary>
        double TriangleFaculaBoundingBoxWidth { get; }

        /// <summary>DMD rows.</summary>
        double Rows { get; }

        /// <summary>DMD columns used for one frame.</summary>
        double FramePixelWith { get; }

        /// <summary>DMD mirror pitch in mm.</summary>
        double PixelSize { get; }

        /// <summary>Tilt factor of the DMD against the scan direction (pixels stepped per row).</summary>
        double N { get; }

        double LensRatioX { get; set; }

        double LensRatioY { get; set; }

        /// <summary>Pixel pitch on the board across the scan (PixelSize x LensRatioX).</summary>
        double GridSizeX { get; }

        /// <summary>Pixel pitch on the board along the scan (PixelSize x LensRatioY).</summary>
        double GridSizeY { get; }

        /// <summary>Temperature alarm limits, °C.</summary>
        double PositiveLimit { get; }

        double NegativeLimit { get; }

        /// <summary>Reads the engine temperature, °C.</summary>
        double Refresh();

        int GetFirewareVersion();

        /// <summary>Trigger pulses received since the current strip was set.</summary>
        uint GetPsoCount();

        /// <summary>Frames shown since power-on; -1 when the engine cannot tell.</summary>
        int GetTotalCount();
    }
}

// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common), which is not available here:
// the provider of one loaded layer's image data, handed to the DLP controller with its strips.
using System;
using System.Collections.Generic;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;

namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public interface ICamProvider : IDisposable
    {
        /// <summary>Path of the geometry file loaded.</summary>
        string FilePath { get; }

        GraphPolarity Polarity { get; }

        /// <summary>Width of the frame exposed around the graphics, mm; 0 for none.</summary>
        double Frame { get; }

        /// <summary>Raster pitch across the scan, µm.</summary>
        float Resolution { get; }

        int BitDepth { get; }

        void SetPolarity(GraphPolarity polarity);

        void SetFrame(double indentValue);

        /// <summary>Raster pitch across the scan (µm) and bits per pixel.</summary>
        void SetExposeParams(float resolution, int bitDepth);

        /// <summary>Places the graphics: each shape is mapped by the matrix of the (geometry region, board region) it lies in.</summary>
        void Transform(IDictionary<(RectD, RectD), Matrix> transforms);

        /// <summary>Corners of the box the text takes (µm), placed at location and mapped by the matrix.</summary>
        IList<PointD> GetAuxiliaryTextRegion(string content, int auxiliaryType, PointD location, double fontSize, string fontName, Matrix matrix);

        void SetAuxiliaryText(string content, int auxiliaryType, int polarity, PointD location, double fontSize, string fontName, Matrix matrix);

        /// <summary>Cuts the placed graphics to the strip's raster rectangle.</summary>
        StripRaster CutStrip(StripInfo strip);
    }
}

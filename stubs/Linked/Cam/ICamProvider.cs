// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common), which is not available here:
// the provider of one loaded layer's image data, handed to the DLP controller with its strips.
using System;

namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public interface ICamProvider : IDisposable
    {
    }
}

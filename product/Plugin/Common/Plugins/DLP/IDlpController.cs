using System.Collections.Generic;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.Entities;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;

namespace Zennenex.Plugin.Common.Plugins.DLP
{
    /// <summary>
    /// The DLP controller: rasterises strips into its engines and shows them, frame by frame,
    /// on the trigger pulses. Its sensors are the engines' temperatures.
    /// </summary>
    public interface IDlpController : ISensorController
    {
        List<IDlp> Dlps { get; }

        bool EnableTriangle { get; }

        /// <summary>Inverts the image (negative polarity).</summary>
        bool Inverse { get; set; }

        double LensRatioX { get; set; }

        double LensRatioY { get; set; }

        /// <summary>Rasterises the strips from the CAM data; the handle completes when all are loaded, Cancel stops it.</summary>
        CancelableHandle ProcessStrips(ICamProvider camProvider, IEnumerable<StripInfo> strips, double resistCompensate);

        /// <summary>Selects the strip shown on the next pulses and clears the pulse counts.</summary>
        void SetCurrentStrip(int stripIndex);

        /// <summary>Sets the scan velocity; returns the velocity the frame rate allows.</summary>
        double SetScanVelocity(double velocity);

        bool SetTrigerSource(TriggerSource source);

        /// <summary>Clears loaded strips.</summary>
        void Reset();

        /// <summary>Parks the mirrors (no image).</summary>
        void Float();

        string DumpRuntimeParameters();
    }
}

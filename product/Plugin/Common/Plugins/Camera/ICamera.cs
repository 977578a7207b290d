using System;
using System.Collections.Generic;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.Thread;

namespace Zennenex.Plugin.Common.Plugins.Camera
{
    /// <summary>An alignment camera: grabs single images or snaps continuously on trigger.</summary>
    public interface ICamera : IPlugin
    {
        /// <summary>Exposure time of the next grabs.</summary>
        double ExposureTime { get; set; }

        int FrameWidth { get; }

        int FrameHeight { get; }

        /// <summary>Sensor pixel size in µm.</summary>
        double PixelSize { get; }

        /// <summary>The lightings this camera can switch; empty when it has none.</summary>
        List<LightingType> Lightings { get; }

        /// <summary>True: grab on the hardware trigger; false: free running.</summary>
        bool TriggerMode { get; set; }

        /// <summary>True between StartSnap and StopSnap.</summary>
        bool Snapping { get; }

        /// <summary>Images received since the last StartSnap.</summary>
        int GrabCount { get; }

        /// <summary>Raised for each image grabbed while snapping.</summary>
        event Action<ICamera, CameraImageData> ImageReceived;

        /// <summary>Switches the lighting on and grabs one image.</summary>
        CameraImageData GetCurrentImage(LightingType lighting);

        /// <summary>Starts continuous grabbing with the lighting; the handle completes when the camera is ready.</summary>
        ZennenexHandle StartSnap(LightingType lighting);

        ZennenexHandle StopSnap();
    }
}

// Stands in for one light engine (DMD with its projection lens) of the DLP controller: its
// optics from the settings, its temperature probe, and the counters of the trigger pulses it
// received and the frames it showed.
using System;
using Newtonsoft.Json;
using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Product.Plugin;

namespace Zennenex.Stubs.Devices
{
    public class StubDlp : IDlp
    {
        private ILaserController _laser;

        #region settings

        public int ID { get; set; }

        public string Name { get; set; }

        /// <summary>Plugin name of the laser that lights this engine; empty when none.</summary>
        public string LaserName { get; set; } = string.Empty;

        public double Rows { get; set; } = 1080;

        public double FramePixelWith { get; set; } = 1920;

        /// <summary>Mirror pitch, mm.</summary>
        public double PixelSize { get; set; } = 0.0076;

        public double N { get; set; } = 1;

        public double LensRatioX { get; set; } = 1;

        public double LensRatioY { get; set; } = 1;

        /// <summary>Overlap shared with the neighbouring strip when the controller enables triangles, mm.</summary>
        public double TriangleWidth { get; set; }

        public double PositiveLimit { get; set; } = 45;

        public double NegativeLimit { get; set; } = 10;

        public int FirmwareVersion { get; set; } = 4;

        /// <summary>Temperature reading until the sim sets another, °C.</summary>
        public double Temperature { get; set; } = double.NaN;

        #endregion

        [JsonIgnore]
        internal StubDlpController Controller { get; set; }

        [JsonIgnore]
        internal StubTemperatureSensor Sensor { get; set; }

        [JsonIgnore]
        public bool IsConnected => Controller != null && Controller.Initialized;

        [JsonIgnore]
        public ILaserController LaserController =>
            _laser ?? (string.IsNullOrEmpty(LaserName) ? null : _laser = PluginHelper.QueryPlugin<ILaserController>(LaserName, FilterAddonState.Loaded));

        [JsonIgnore]
        public SizeD FaculaBoundingBoxSize => new SizeD(FramePixelWith * GridSizeX, Rows * GridSizeY);

        [JsonIgnore]
        public double TriangleFaculaBoundingBoxWidth => Controller != null && Controller.EnableTriangle ? TriangleWidth : 0;

        [JsonIgnore]
        public double GridSizeX => PixelSize * LensRatioX;

        [JsonIgnore]
        public double GridSizeY => PixelSize * LensRatioY;

        /// <summary>Trigger pulses received since the current strip was set.</summary>
        [JsonIgnore]
        public uint PsoCount { get; internal set; }

        /// <summary>Frames shown since power-on.</summary>
        [JsonIgnore]
        public int TotalCount { get; internal set; }

        public double Refresh()
        {
            if (!IsConnected)
                throw new InvalidOperationException(Name + " is not connected");
            Sensor.Value = Temperature;
            return Temperature;
        }

        public int GetFirewareVersion()
        {
            if (!IsConnected)
                throw new InvalidOperationException(Name + " is not connected");
            return FirmwareVersion;
        }

        public uint GetPsoCount()
        {
            return PsoCount;
        }

        public int GetTotalCount()
        {
            return TotalCount;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

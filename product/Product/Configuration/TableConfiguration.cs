using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Zennenex.CalibrationLib.DMDCenterOffsetToDMD0CenterCalibration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal._3D;
using Zennenex.Product.Alarm;

namespace Zennenex.Product.Configuration
{
    /// <summary>
    /// A table as configured in configs/tables.json, plus the run state the workflow keeps on it.
    /// Points and vectors are written as [x, y], rectangles as [x, y, width, height]; manual
    /// offsets are in µm.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TableConfiguration : ITableConfiguration
    {
        #region settings
        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public bool Enable { get; private set; }

        [JsonProperty]
        public TableType TableType { get; private set; }

        /// <summary>Name of the exposure coordinate system in CoorManager.</summary>
        [JsonProperty]
        public string CoordExposeName { get; private set; }

        [JsonProperty]
        public string CoordAlgnmentLeftName { get; private set; }

        [JsonProperty]
        public string CoordAlgnmentRightName { get; private set; }

        public ICoordinate CoordExpose => FindCoordinate(CoordExposeName);

        public ICoordinate CoordAlgnmentLeft => FindCoordinate(CoordAlgnmentLeftName);

        public ICoordinate CoordAlgnmentRight => FindCoordinate(CoordAlgnmentRightName);

        /// <summary>Exposure X position of the table's base (the reference of a separate exposure stage).</summary>
        [JsonProperty]
        public double ExposureBaseAxisXPostion { get; private set; }

        [JsonProperty("LocatorLocation")]
        private double[] _locatorLocation = new double[2];

        /// <summary>Current position of the board locator (origin of the board on the table).</summary>
        public PointD LocatorLocation => ToPoint(_locatorLocation);

        [JsonProperty("LocatorOriginalLocation")]
        private double[] _locatorOriginalLocation = new double[2];

        /// <summary>Locator position at calibration time.</summary>
        public PointD LocatorOriginalLocation => ToPoint(_locatorOriginalLocation);

        [JsonProperty("LoadPcbLocation")]
        private double[] _loadPcbLocation = new double[2];

        /// <summary>Exposure position where the board is loaded and unloaded.</summary>
        public PointD LoadPcbLocation => ToPoint(_loadPcbLocation);

        [JsonProperty("Geometrics")]
        private double[] _geometrics = new double[4];

        /// <summary>Usable area of the table.</summary>
        public RectD Geometrics => new RectD(_geometrics[0], _geometrics[1], _geometrics[2], _geometrics[3]);

        /// <summary>Manual offset of the alignment result, µm.</summary>
        [JsonProperty]
        public double OffsetX { get; private set; }

        [JsonProperty]
        public double OffsetY { get; private set; }

        [JsonProperty]
        public double ScaleX { get; private set; } = 1;

        [JsonProperty]
        public double ScaleY { get; private set; } = 1;

        /// <summary>System lens ratio the calibrated DMD lens ratios are multiplied by.</summary>
        [JsonProperty]
        public double LensRatio { get; private set; } = 1;

        /// <summary>Z of the alignment focus plane.</summary>
        [JsonProperty]
        public double FocusPlaneAligment { get; private set; }

        /// <summary>Z of the exposure focus plane.</summary>
        [JsonProperty]
        public double FocusPlaneExposure { get; private set; }

        [JsonProperty]
        public bool IsEnableCompensateExpose { get; private set; }

        [JsonProperty]
        public int CompensateExposeX { get; private set; }

        [JsonProperty]
        public int CompensateExposeY { get; private set; }

        [JsonProperty]
        public bool EnableManualOffsetCompensate { get; private set; }

        [JsonProperty]
        public bool EnableManualReverseCompensate { get; private set; }

        [JsonProperty]
        public StripOffsetType StripOffsetType { get; private set; }

        /// <summary>Comma-separated numbers of the B-LEDs of the table.</summary>
        [JsonProperty]
        public string Bleds { get; private set; } = string.Empty;

        [JsonProperty]
        public string VerticalBleds { get; private set; } = string.Empty;

        [JsonProperty]
        public double VerticalBledsMinHeight { get; private set; }

        [JsonProperty]
        public LayerSide FirstLayerSide { get; set; }

        [JsonProperty]
        public WorkMode WorkMode { get; set; }

        /// <summary>Manual offset of each DLP (by id), µm.</summary>
        [JsonProperty("DlpOffsets")]
        private Dictionary<int, double[]> _dlpOffsets = new Dictionary<int, double[]>();

        /// <summary>Manual offset of each strip (by index) for the whole motion, µm.</summary>
        [JsonProperty("StripOffsets")]
        private Dictionary<int, double[]> _stripOffsets = new Dictionary<int, double[]>();

        /// <summary>Independent offsets: per strip index, the offset of each DLP (by id), µm.</summary>
        [JsonProperty("IndependentStripOffsets")]
        private Dictionary<int, Dictionary<int, double[]>> _independentStripOffsets = new Dictionary<int, Dictionary<int, double[]>>();

        /// <summary>Start offset of reverse scans (µm) by scan velocity.</summary>
        [JsonProperty("ReverseOffsets")]
        private Dictionary<double, double> _reverseOffsets = new Dictionary<double, double>();

        public VectorD GetDlpOffset(int dlpId)
        {
            return _dlpOffsets.TryGetValue(dlpId, out var v) ? ToVector(v) : new VectorD(0, 0);
        }

        public VectorD GetStripOffset(int stripIndex)
        {
            return _stripOffsets.TryGetValue(stripIndex, out var v) ? ToVector(v) : new VectorD(0, 0);
        }

        public Dictionary<int, VectorD> GetIndependentStripOffset(int stripIndex)
        {
            return _independentStripOffsets.TryGetValue(stripIndex, out var dlps)
                ? dlps.ToDictionary(d => d.Key, d => ToVector(d.Value))
                : new Dictionary<int, VectorD>();
        }

        /// <summary>The offset recorded for the nearest velocity; 0 when none is recorded.</summary>
        public double GetReverseOffset(double velocity)
        {
            if (_reverseOffsets.Count == 0) return 0;
            return _reverseOffsets.OrderBy(r => Math.Abs(r.Key - velocity)).First().Value;
        }
        #endregion

        #region run state
        private string _step = string.Empty;

        /// <summary>The step of the print cycle the table is in; StepChanged is raised when it changes.</summary>
        public string Step
        {
            get => _step;
            set
            {
                var changed = _step != value;
                _step = value;
                if (changed)
                    StepChanged?.Invoke(this, value);
            }
        }

        public event Action<ITableConfiguration, string> StepChanged;

        public string LastStepDump { get; set; } = string.Empty;

        public string StartTime { get; set; } = string.Empty;

        public int BoardIndex { get; set; }

        public bool IsRunning { get; set; }

        public bool IsIfContinue { get; set; }

        public bool IsWhileContinue { get; set; }

        public bool FirstRound { get; set; }

        public bool boolStop { get; set; }

        public bool boolChangeStartOrEnd { get; set; }

        public LayerSide CurrentLayserSide { get; set; }

        public PrintProecess PrintProecess { get; set; } = PrintProecess.Finished;

        public MachineStatus MachineStatus { get; set; } = MachineStatus.Normal;

        public DownMachineStatus DownMachineStatus { get; set; } = DownMachineStatus.Normal;

        public CalibStatus CaliResult { get; set; }

        public DateTime AlignmentStartTime { get; set; }

        public DateTime AlignmentEndTime { get; set; }

        public DateTime ExposureStartTime { get; set; }

        public DateTime ExposureEndTime { get; set; }

        public Stopwatch CT { get; set; } = new Stopwatch();

        public Stopwatch stopWatch { get; set; } = new Stopwatch();

        /// <summary>Signalled while no workflow runs on the table.</summary>
        public ManualResetEvent waitHandle { get; } = new ManualResetEvent(true);

        public void ResetMachinStatus()
        {
            this.MachineStatus = MachineStatus.Normal;
        }
        #endregion

        private static ICoordinate FindCoordinate(string name)
        {
            return CoorManager.Instance.Coordinates.FirstOrDefault(c => c.Name == name);
        }

        private static PointD ToPoint(double[] v)
        {
            return new PointD(v[0], v[1]);
        }

        private static VectorD ToVector(double[] v)
        {
            return new VectorD(v[0], v[1]);
        }
    }
}

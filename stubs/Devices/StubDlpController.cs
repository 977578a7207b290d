// Stands in for the DLP controller board of the exposure head: it takes the strips to expose
// (rasterised from the CAM data), shows the current strip frame by frame on the trigger pulses
// routed to it through the PEG switch, reports its engines' temperatures as sensors, and limits
// the scan velocity to what its frame rate allows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.Kernal._2D;
using Zennenex.Entities;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;

namespace Zennenex.Stubs.Devices
{
    public class StubDlpController : StubPlugin, IDlpController
    {
        /// <summary>A strip the controller was given.</summary>
        public class StripRecord
        {
            public int StripIndex { get; internal set; }

            public int DlpId { get; internal set; }

            public RectD RasteRect { get; internal set; }

            public ScanDirection ScanDirection { get; internal set; }

            public double ResistCompensate { get; internal set; }

            public bool Inverse { get; internal set; }

            /// <summary>Raster size and shapes the CAM cut for the strip.</summary>
            public StripRaster Raster { get; internal set; }

            /// <summary>Frames shown of this strip.</summary>
            public int Frames { get; internal set; }
        }

        private readonly object _sync = new object();
        private readonly List<StripRecord> _history = new List<StripRecord>();
        private readonly List<StripRecord> _loaded = new List<StripRecord>();
        private double _lensRatioX = 1;
        private double _lensRatioY = 1;
        private List<IDlp> _dlps;

        #region settings

        /// <summary>The light engines, from the settings.</summary>
        public List<StubDlp> Engines { get; set; } = new List<StubDlp>();

        public bool EnableTriangle { get; set; }

        /// <summary>Highest scan velocity the frame rate allows, mm/s.</summary>
        public double MaxScanVelocity { get; set; } = 300;

        #endregion

        #region state

        [JsonIgnore]
        public List<IDlp> Dlps => _dlps ?? (_dlps = Engines.Cast<IDlp>().ToList());

        [JsonIgnore]
        public bool Inverse { get; set; }

        [JsonIgnore]
        public double LensRatioX
        {
            get => _lensRatioX;
            set
            {
                _lensRatioX = value;
                Engines.ForEach(d => d.LensRatioX = value);
            }
        }

        [JsonIgnore]
        public double LensRatioY
        {
            get => _lensRatioY;
            set
            {
                _lensRatioY = value;
                Engines.ForEach(d => d.LensRatioY = value);
            }
        }

        [JsonIgnore]
        public List<ISensorInfo> Sensors => Engines.Count == 0 ? null : Engines.Select(d => (ISensorInfo)d.Sensor).ToList();

        public event EventHandler<SensorControllerValueUpdatedEventArgs> SensorControllerValueUpdated;

        /// <summary>Index of the strip shown on the next pulses; -1 when none.</summary>
        [JsonIgnore]
        public int CurrentStrip { get; private set; } = -1;

        /// <summary>True while the mirrors are parked (no image).</summary>
        [JsonIgnore]
        public bool Floating { get; private set; } = true;

        [JsonIgnore]
        public double ScanVelocity { get; private set; }

        [JsonIgnore]
        public TriggerSource TriggerSource { get; private set; } = TriggerSource.Encoder;

        #endregion

        public override void Initialize()
        {
            if (Engines.Count == 0 || Engines.Select(d => d.ID).Distinct().Count() != Engines.Count)
                throw new InvalidOperationException(Name + ": the engines need distinct ids");
            foreach (var dlp in Engines)
            {
                dlp.Controller = this;
                dlp.Sensor = new StubTemperatureSensor(dlp.ID, dlp.Name, dlp.NegativeLimit, dlp.PositiveLimit) { Value = dlp.Temperature };
            }
            foreach (var trigger in PluginHelper.QueryPlugins<StubPulseTrigger>())
                trigger.PulseFired += OnPulse;
            Initialized = true;
        }

        #region strips

        public CancelableHandle ProcessStrips(ICamProvider camProvider, IEnumerable<StripInfo> strips, double resistCompensate)
        {
            var list = strips.ToList();
            var handle = new CancelableHandle(Name + " ProcessStrips");
            var inverse = Inverse;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (!Initialized)
                        throw new InvalidOperationException(Name + " is not initialized");
                    if (camProvider == null)
                        throw new ArgumentNullException(nameof(camProvider));
                    foreach (var strip in list)
                    {
                        handle.Token.ThrowIfCancellationRequested();
                        if (!Dlps.Contains(strip.DLP))
                            throw new ArgumentException("strip " + strip.StripIndex + " is for an engine of another controller");
                        var record = new StripRecord
                        {
                            StripIndex = strip.StripIndex,
                            DlpId = strip.DLP.ID,
                            RasteRect = strip.RasteRect,
                            ScanDirection = strip.ScanDirection,
                            ResistCompensate = resistCompensate,
                            Inverse = inverse,
                            Raster = camProvider.CutStrip(strip)
                        };
                        lock (_sync)
                        {
                            _loaded.RemoveAll(r => r.StripIndex == record.StripIndex && r.DlpId == record.DlpId);
                            _loaded.Add(record);
                            _history.Add(record);
                        }
                        strip.Handle.Set();
                    }
                    handle.Set();
                }
                catch (Exception ex)
                {
                    Log.Error(this, Name + " strips failed", ex);
                    list.ForEach(s => s.Handle.Set(ex));
                    handle.Set(ex);
                }
            }, TaskCreationOptions.LongRunning);
            return handle;
        }

        public void SetCurrentStrip(int stripIndex)
        {
            lock (_sync)
            {
                if (!_loaded.Any(r => r.StripIndex == stripIndex))
                    throw new InvalidOperationException(Name + ": strip " + stripIndex + " is not loaded");
                CurrentStrip = stripIndex;
                Floating = false;
                Engines.ForEach(d => d.PsoCount = 0);
            }
        }

        public void Reset()
        {
            lock (_sync)
            {
                _loaded.Clear();
                CurrentStrip = -1;
            }
        }

        public void Float()
        {
            lock (_sync)
            {
                Floating = true;
            }
        }

        /// <summary>Counts a pulse routed to the controller and shows a frame of the current strip on each engine that has it.</summary>
        private void OnPulse(StubPulseTrigger trigger, IAxis axis, double position)
        {
            if (!Initialized || (trigger.PegAxis != null && trigger.PegAxis != axis))
                return;
            lock (_sync)
            {
                foreach (var dlp in Engines)
                {
                    dlp.PsoCount++;
                    var strip = Floating ? null : _loaded.FirstOrDefault(r => r.StripIndex == CurrentStrip && r.DlpId == dlp.ID);
                    if (strip != null)
                    {
                        strip.Frames++;
                        dlp.TotalCount++;
                    }
                }
            }
        }

        #endregion

        #region settings at run time

        public double SetScanVelocity(double velocity)
        {
            if (velocity <= 0 || double.IsNaN(velocity))
                throw new ArgumentOutOfRangeException(nameof(velocity), "scan velocity must be positive");
            ScanVelocity = Math.Min(velocity, MaxScanVelocity);
            return ScanVelocity;
        }

        public bool SetTrigerSource(TriggerSource source)
        {
            if (!Initialized)
                return false;
            TriggerSource = source;
            return true;
        }

        public string DumpRuntimeParameters()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}: inverse={1}, triangle={2}, lens=({3},{4}), scan velocity={5}, trigger={6}, current strip={7}, loaded strips={8}",
                Name, Inverse, EnableTriangle, LensRatioX, LensRatioY, ScanVelocity, TriggerSource, CurrentStrip, LoadedStrips.Count);
            foreach (var dlp in Engines)
            {
                sb.AppendLine();
                sb.AppendFormat("  {0}-{1}: facula={2}, grid=({3},{4}), triangle={5}, pso={6}, frames={7}",
                    dlp.Name, dlp.ID, dlp.FaculaBoundingBoxSize, dlp.GridSizeX, dlp.GridSizeY, dlp.TriangleFaculaBoundingBoxWidth, dlp.PsoCount, dlp.TotalCount);
            }
            return sb.ToString();
        }

        #endregion

        #region sim inputs and view

        /// <summary>Sim input: the temperature the engine with the id reads, °C.</summary>
        public void SetTemperature(int dlpId, double value)
        {
            var dlp = Engines.FirstOrDefault(d => d.ID == dlpId) ?? throw new ArgumentException(Name + " has no engine " + dlpId);
            dlp.Temperature = value;
            if (dlp.Sensor == null)
                return;
            dlp.Sensor.Value = value;
            SensorControllerValueUpdated?.Invoke(this, new SensorControllerValueUpdatedEventArgs(new List<ISensorInfo> { dlp.Sensor }));
        }

        /// <summary>Every strip given to ProcessStrips, oldest first.</summary>
        public List<StripRecord> StripHistory
        {
            get
            {
                lock (_sync)
                {
                    return _history.ToList();
                }
            }
        }

        /// <summary>The strips loaded since the last Reset.</summary>
        public List<StripRecord> LoadedStrips
        {
            get
            {
                lock (_sync)
                {
                    return _loaded.ToList();
                }
            }
        }

        #endregion
    }
}

// Stands in for an alignment camera (industrial area-scan camera with its lightings and a
// hardware trigger input wired to the pulse output of one axis). It grabs 8-bit grey frames of
// what lies under it; in trigger mode it grabs one frame per pulse of its trigger axis, in
// free-running mode one frame every FramePeriodMs. What lies under it is the board of the loaded
// job, laid on its table with the BoardPlacement error (the start's `sim board` input), and the
// light spot of the BLED it checks (`sim bled`), seen from where the camera's alignment axes stand.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Job;

namespace Zennenex.Stubs.Devices
{
    public class StubCamera : StubPlugin, ICamera
    {
        /// <summary>A round mark seen by the camera: centre and radius in pixels, grey level 0..255.</summary>
        public class SceneMark
        {
            public double X { get; set; }

            public double Y { get; set; }

            public double Radius { get; set; }

            public byte Level { get; set; }
        }

        private readonly object _sync = new object();
        private BlockingCollection<List<SceneMark>> _grabs;
        private System.Threading.Thread _worker;

        #region settings

        public int FrameWidth { get; set; } = 2448;

        public int FrameHeight { get; set; } = 2048;

        /// <summary>µm.</summary>
        public double PixelSize { get; set; } = 3.45;

        public List<LightingType> Lightings { get; set; } = new List<LightingType>();

        public double ExposureTime { get; set; }

        /// <summary>The axis whose pulses reach the camera's trigger input; empty when none is wired.</summary>
        public string TriggerAxis { get; set; } = string.Empty;

        /// <summary>Grey level of the empty table under the lighting.</summary>
        public byte Background { get; set; } = 200;

        /// <summary>Frame interval when free running, ms.</summary>
        public int FramePeriodMs { get; set; } = 100;

        /// <summary>Magnification of the lens: the object-side pixel is PixelSize / LensRatio.</summary>
        public double LensRatio { get; set; } = 2;

        /// <summary>
        /// How the board really lies on the camera's table against where the job places it:
        /// shift X and Y (mm), rotation (degrees) and scale, about the table's locator location.
        /// </summary>
        public double[] BoardPlacement { get; set; } = { 0, 0, 0, 1 };

        /// <summary>Grey level of the board's marks and of the BLED spot.</summary>
        public byte MarkLevel { get; set; } = 40;

        /// <summary>
        /// Where the light of the BLED this camera checks falls on the table: alignment X and Y of
        /// the spot's centre and its diameter (mm); empty when the camera sees none.
        /// </summary>
        public double[] BledSpot { get; set; } = new double[0];

        #endregion

        [JsonIgnore]
        public bool TriggerMode { get; set; }

        [JsonIgnore]
        public bool Snapping { get; private set; }

        [JsonIgnore]
        public int GrabCount { get; private set; }

        public event Action<ICamera, CameraImageData> ImageReceived;

        public override void Initialize()
        {
            if (FrameWidth <= 0 || FrameHeight <= 0 || PixelSize <= 0)
                throw new InvalidOperationException(Name + ": frame size and pixel size must be positive");
            foreach (var trigger in PluginHelper.QueryPlugins<StubPulseTrigger>())
                trigger.PulseFired += OnPulse;
            Initialized = true;
        }

        #region grabbing

        public CameraImageData GetCurrentImage(LightingType lighting)
        {
            CheckLighting(lighting);
            return Grab();
        }

        public ZennenexHandle StartSnap(LightingType lighting)
        {
            return ZennenexHandle.StartNew(() =>
            {
                CheckLighting(lighting);
                lock (_sync)
                {
                    if (Snapping)
                        throw new InvalidOperationException(Name + " is already snapping");
                    GrabCount = 0;
                    _grabs = new BlockingCollection<List<SceneMark>>();
                    var grabs = _grabs;
                    var freeRunning = !TriggerMode;
                    _worker = new System.Threading.Thread(() => SnapLoop(grabs, freeRunning)) { IsBackground = true, Name = Name + " snap" };
                    Snapping = true;
                    _worker.Start();
                }
            }, Name + " StartSnap");
        }

        public ZennenexHandle StopSnap()
        {
            return ZennenexHandle.StartNew(() =>
            {
                System.Threading.Thread worker;
                lock (_sync)
                {
                    if (!Snapping)
                        return;
                    Snapping = false;
                    _grabs.CompleteAdding();
                    worker = _worker;
                }
                // Frames already triggered are still delivered before the snap ends.
                worker.Join();
            }, Name + " StopSnap");
        }

        private void OnPulse(StubPulseTrigger trigger, IAxis axis, double position)
        {
            lock (_sync)
            {
                // The frame is exposed at the pulse: it shows what lies under the camera with the
                // trigger axis at the pulse position, though the axis has moved on since.
                if (Snapping && TriggerMode && axis.Name == TriggerAxis)
                    _grabs.Add(MarksUnderCamera(position));
            }
        }

        private void SnapLoop(BlockingCollection<List<SceneMark>> grabs, bool freeRunning)
        {
            while (true)
            {
                List<SceneMark> scene = null;
                if (freeRunning)
                {
                    if (grabs.IsAddingCompleted)
                        return;
                    System.Threading.Thread.Sleep(FramePeriodMs);
                }
                else if (!grabs.TryTake(out scene, -1))
                {
                    return;
                }
                var image = scene == null ? Grab() : RenderFrame(scene);
                try
                {
                    ImageReceived?.Invoke(this, image);
                }
                catch (Exception ex)
                {
                    Log.Error(this, Name + " image handler failed", ex);
                }
                // The count goes up once the frame is handed over, so a handler sees the index of its frame.
                GrabCount++;
            }
        }

        private void CheckLighting(LightingType lighting)
        {
            if (!Initialized)
                throw new InvalidOperationException(Name + " is not initialized");
            if (Lightings.Count > 0 && !Lightings.Contains(lighting))
                throw new ArgumentException(Name + " has no lighting " + lighting);
        }

        #endregion

        #region image

        private CameraImageData Grab()
        {
            return RenderFrame(MarksUnderCamera());
        }

        /// <summary>
        /// The marks of what lies under the camera, in frame pixels: the BLED spot and the loaded
        /// job's marks of the table's current side where the job places them (a reverse side
        /// turned over, as JobProviderService.InnerMarks lays it), moved by
        /// BoardPlacement, seen from the current position of the camera's alignment coordinate (for
        /// a triggered frame, with its Y axis at the pulse position triggerY). The frame's X runs
        /// against the axis X, its Y with the axis Y.
        /// </summary>
        private List<SceneMark> MarksUnderCamera(double triggerY = double.NaN)
        {
            var jobs = JobProviderService.Instance;
            var coordinate = CoorManager.Instance.Coordinates.FirstOrDefault(c => c.CoordinateType == CoordinateType.Alignment && c.TopCamera?.Name == Name);
            var table = TableManager.Instance.Tables.FirstOrDefault(t => t.Name == coordinate?.PlatformName);
            if (table == null)
                return new List<SceneMark>();
            var pixel = PixelSize / 1000 / LensRatio;
            var at = coordinate.GetIdealPos();
            if (!double.IsNaN(triggerY))
                at.Y += triggerY - coordinate.Y.GetPosition(PositionType.Command);
            Func<PointD, double, SceneMark> place = (seen, diameter) => new SceneMark
            {
                X = (FrameWidth - 1) / 2.0 - (seen.X - at.X) / pixel,
                Y = (FrameHeight - 1) / 2.0 + (seen.Y - at.Y) / pixel,
                Radius = diameter / 2 / pixel,
                Level = MarkLevel
            };
            var scene = new List<SceneMark>();
            if (BledSpot.Length == 3)
                scene.Add(place(new PointD(BledSpot[0], BledSpot[1]), BledSpot[2]));
            if (jobs.CurrentJob != null && jobs.Marks != null && jobs.InnerMarks.TryGetValue(table, out var marks))
            {
                var lol = table.LocatorLocation;
                var placement = Matrix.CreateDefault().Offset(-lol.X, -lol.Y).Scale(BoardPlacement[3], BoardPlacement[3])
                    .Rotate(BoardPlacement[2] * Math.PI / 180).Offset(lol.X + BoardPlacement[0], lol.Y + BoardPlacement[1]);
                scene.AddRange(marks.Select(m => place(CoordinatePositionHelper.ConvertExposureToAlignment(table, coordinate, placement.Transform(m.IdealWorldPosition)),
                    (m.MarkInfo.Width + m.MarkInfo.Height) / 2)));
            }
            return scene.Where(m => m.X + m.Radius >= 0 && m.X - m.Radius < FrameWidth && m.Y + m.Radius >= 0 && m.Y - m.Radius < FrameHeight).ToList();
        }

        /// <summary>Draws a frame: the table background with the given marks on it.</summary>
        private CameraImageData RenderFrame(IEnumerable<SceneMark> marks)
        {
            var pixels = new byte[FrameWidth * FrameHeight];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = Background;
            foreach (var mark in marks)
            {
                var r2 = mark.Radius * mark.Radius;
                var y0 = Math.Max(0, (int)Math.Floor(mark.Y - mark.Radius));
                var y1 = Math.Min(FrameHeight - 1, (int)Math.Ceiling(mark.Y + mark.Radius));
                var x0 = Math.Max(0, (int)Math.Floor(mark.X - mark.Radius));
                var x1 = Math.Min(FrameWidth - 1, (int)Math.Ceiling(mark.X + mark.Radius));
                for (var y = y0; y <= y1; y++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        if ((x - mark.X) * (x - mark.X) + (y - mark.Y) * (y - mark.Y) <= r2)
                            pixels[y * FrameWidth + x] = mark.Level;
                    }
                }
            }
            return new CameraImageData(FrameWidth, FrameHeight, pixels);
        }

        #endregion
    }
}

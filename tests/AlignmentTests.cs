/*
 * Drives the alignment service through the same order of steps the print workflow uses, on the
 * machine fixture that every test in the "machine" collection shares. Prepare loads a job and sets
 * the table's side, coordinates and identity region matrices. Align then groups the marks, moves X
 * once, moves Y and grabs each group, waits for every mark, keeps only the matched ones and
 * computes one matrix per region. Each test changes job, configuration or calibration-file state
 * only inside try/finally and puts it back, because later tests run on the same machine. Expected
 * positions come from Placement applied to the Shipped values, which Dispose restores after every
 * test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennenex.CalibrationLib.BLedLocationCalibration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Utity;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Product.Plugin;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.Electrolic.BLed;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Services;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;
using Zennenex.Stubs.Devices;

namespace Zennenex.Tests
{
    /// <summary>
    /// The alignment service driven as the print workflow drives it: marks per region, grouped
    /// and grabbed by the alignment cameras, matrices per region and their JE/PE errors.
    /// </summary>
    [Collection("machine")]
    public class AlignmentTests : IDisposable
    {
        // The placement the shipped camera settings give the board: shift (mm), degrees, scale.
        private static readonly double[] Shipped = { 0.12, -0.08, 0.004, 1.00005 };

        /// <summary>
        /// Shared machine whose Run takes start-program commands such as "load &lt;job&gt;", "sim
        /// board" and "sim bled"; all state changed through it outlives this test instance.
        /// </summary>
        private readonly MachineFixture _machine;
        /// <summary>
        /// Disposed with the test instance in Dispose.
        /// </summary>
        private readonly ShippedJobs _jobsFile = new ShippedJobs();

        /// <summary>
        /// xUnit builds a new instance for each test, so this clears every alarm still raised by an
        /// earlier test before this one starts.
        /// </summary>
        public AlignmentTests(MachineFixture machine)
        {
            _machine = machine;
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
        }

        public void Dispose()
        {
            // Puts the board back to the shipped placement, "sim board Table1 0.12 -0.08 0.004
            // 1.00005", because a test may move it. MarksPushedOutOfView shifts it 3 mm, which
            // would leave every later test with no matched marks.
            _machine.Run("sim board Table1 " + string.Join(" ", Shipped));
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
            _jobsFile.Dispose();
        }

        /// <summary>
        /// Shorthand for the singleton every test drives.
        /// </summary>
        private static AlignmentService Service => AlignmentService.Instance;

        /// <summary>
        /// What the workflow does before alignment: the job loaded, the table's side and
        /// coordinates set, and each region's default matrix (here the mark coordinates are region
        /// coordinates).
        /// </summary>
        private ITableConfiguration Prepare(LayerSide side, string job = "DEMO-2S")
        {
            // The job must be loaded first, because the lines below read its regions and the
            // table's coordinates.
            _machine.Run("load " + job);
            var table = _machine.Table("Table1");
            table.CurrentLayserSide = side;
            // Only the coordinate systems whose platform name contains the table's name are
            // registered for the table.
            ZennenexContext.SetCoordinate(table.Name, CoorManager.Instance.Coordinates.Where(c => c.PlatformName.Contains(table.Name)));
            // One identity matrix per local region, keyed by the region's R rectangle, so the mark
            // coordinates read as region coordinates.
            ZennenexContext.SetDefaultMatrices(table.Name, JobProviderService.Instance.LocalRegions.ToDictionary(r => r.R, r => Matrix.CreateDefault()));
            return table;
        }

        /// <summary>The workflow's steps from 靶点分组 to 应用对位结果 in select-photo mode.</summary>
        private IDictionary<(RectD, RectD), AlignmentResult> Align(ITableConfiguration table, out List<RuntimeMarkInfo> marks)
        {
            // Marks per region key. They are flattened for grouping and kept per region so the
            // matched ones can be handed back by region at the end.
            var tupleMarks = Service.GetRegionMarks(table, JobProviderService.Instance.Layers[table.CurrentLayserSide]);
            marks = tupleMarks.SelectMany(r => r.Value).ToList();
            var groups = Service.GroupMarks(table, marks);
            // X is positioned once, from the first group only, before any group's Y move.
            Service.moveX(table, groups.First());
            foreach (var group in groups)
            {
                // Each group is grabbed at one Y: the mean alignment-camera Y of its marks. The
                // group is moved there and FindMark is handed the handle of that move.
                var y = group.Average(m => CoordinatePositionHelper.ConvertExposureToAlignment(table, m.Coordinate, m.IdealWorldPosition, double.NaN).Y);
                Service.FindMark(table, group, group[0].Coordinate.BeginMove(AxisType.Y, y));
            }
            // Every mark's handle is awaited before Matched or the found positions are read, since
            // the grabbing runs behind these calls.
            foreach (var group in groups)
                ZennenexHandle.WaitAll(group.Select(m => m.Handle), 3001);
            // 靶点筛选: a matched mark takes the position it was found at.
            foreach (var mark in marks.Where(m => m.Matched))
                mark.RealWorldPosition = mark.RealWorldPosition_before[0];
            // Regions with no matched mark drop out entirely, and unmatched marks are left out of
            // the regions that remain. A board where nothing matches therefore gives an empty
            // dictionary.
            var passed = tupleMarks.Where(t => t.Value.Any(m => m.Matched)).ToDictionary(t => t.Key,
                t => (IReadOnlyList<RuntimeMarkInfo>)t.Value.Where(m => m.Matched).ToList().AsReadOnly());
            var transforms = Service.CalculateAlignmetResultWithPart(table, passed);
            // Item1 is the region's matrix and Item2 the marks it was fitted from. If the service
            // returns null, Align returns null too.
            return transforms?.ToDictionary(t => t.Key, t => new AlignmentResult(t.Value.Item1, t.Value.Item2.ToList().AsReadOnly()));
        }

        /// <summary>The placement as a matrix on exposure coordinates, as the camera stand-in lays the board.</summary>
        private static Matrix Placement(ITableConfiguration table, double[] p)
        {
            // Moves the locator to the origin, scales uniformly by p[3], rotates by p[2] degrees
            // (converted to radians) and moves back shifted by (p[0], p[1]). The locator point
            // itself therefore lands at locator + (0.12, -0.08) for the shipped values.
            var lol = table.LocatorLocation;
            return Matrix.CreateDefault().Offset(-lol.X, -lol.Y).Scale(p[3], p[3]).Rotate(p[2] * Math.PI / 180).Offset(lol.X + p[0], lol.Y + p[1]);
        }

        [Theory]
        [InlineData(LayerSide.Front, ScaleMode.LinearScale)]
        [InlineData(LayerSide.Reverse, ScaleMode.LinearScale)]
        [InlineData(LayerSide.Reverse, ScaleMode.SimilarityScale)]
        public void RegionAlignmentRecoversThePlacementOfTheBoard(LayerSide side, ScaleMode scaleMode)
        {
            var table = Prepare(side);
            var job = JobProviderService.Instance.CurrentJob;
            var before = job.RegistrationScaleMode;
            // The scale mode is restored in finally even if Align throws, so later tests see the
            // job's own mode.
            job.RegistrationScaleMode = scaleMode;
            IDictionary<(RectD, RectD), AlignmentResult> result;
            List<RuntimeMarkInfo> marks;
            try
            {
                result = Align(table, out marks);
            }
            finally
            {
                job.RegistrationScaleMode = before;
            }

            // Each mark is checked separately so a failure names the mark that was not found.
            Assert.All(marks, m => Assert.True(m.Matched, m.MarkInfo.Name));
            // One result per partition of the region, all from the region's 12 marks.
            Assert.Equal(3, result.Count);
            // Mark cam positions are relative to the locator, so the truth adds this vector before
            // the placement is applied.
            var lol = table.LocatorLocation.ToVector();
            // The reverse side lies turned over about the board's centre (the job flips it left to right).
            var turnedOver = side == LayerSide.Reverse ? Matrix.CreateDefault().Scale(-1, 1, 300, 0) : Matrix.CreateDefault();
            var expected = Placement(table, Shipped);
            var matrix = result.First().Value.Matrix;
            // A negative determinant of the 2×2 part means the matrix mirrors. Only the reverse
            // side, flipped left to right, may give one; a Scale(-1, 1) part alone has determinant
            // -1.
            Assert.Equal(side == LayerSide.Reverse, matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21 < 0);
            foreach (var mark in marks)
            {
                // The fitted matrix maps a mark's cam position straight to its placed position.
                // The truth flips, adds the locator and places.
                var found = matrix.Transform(mark.GetCamPosition());
                var truth = expected.Transform(turnedOver.Transform(mark.GetCamPosition()) + lol);
                // The distance is in mm, so times 1000 it is compared with the job's
                // RegistrationJE tolerance.
                Assert.True(found.GetDistance(truth) * 1000 < job.RegistrationJE, mark.MarkInfo.Name + " " + found + " " + truth);
            }
        }
    
        [Fact]
        public void JeAndPeAreComputedForEveryMatchedMarkAndJudgedAgainstTheJob()
        {
            var table = Prepare(LayerSide.Reverse);
            var result = Align(table, out var marks);
            var geoms = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[LayerSide.Reverse]].GetRect();
            // Scale settings are applied to the matrices before JE/PE, in the workflow's order.
            // The geometry rectangle is that of the reverse layer being aligned.
            Service.ApplyScaleSettingsWithPart(table, geoms, result);
            foreach (var item in result.Values)
                Service.CalculateJEPE(table, item, true);

            var job = JobProviderService.Instance.CurrentJob;
            var first = result.Values.First();
            // One JE entry per matched mark of the region.
            Assert.Equal(12, first.JEError.Count);
            // 12 marks give 66 pairs, each stored once under its first mark.
            Assert.Equal(66, first.PEError.Values.Sum(p => p.Count));
            // Every JE and PE value must lie within the job's limits, and the service's own
            // recheck must then pass.
            Assert.All(first.JEError.Values, je => Assert.True(Math.Abs(je.JED) < job.RegistrationJE, je.ToString()));
            Assert.All(first.PEError.Values.SelectMany(p => p.Values), pe => Assert.True(Math.Abs(pe.PED) < job.RegistrationPE, pe.ToString()));
            Assert.True(Service.CheckAgainAlignemntResult(table, result));
        }

        [Fact]
        public void ASplitBoardWithTwoOrThreeMarksIsJudgedWhileTheOtherTableHasNoBleds()
        {
            var table = Prepare(LayerSide.Front);
            var result = Align(table, out _).Values.First();
            var job = JobProviderService.Instance.CurrentJob;
            var before = job.JobType;
            try
            {
                // JobType and the table's BLED fields are restored in finally; the fields are
                // emptied, so a later test sees no BLEDs on Table1.
                job.JobType = JobType.Split;
                // Table1 has its BLEDs calibrated; Table2 names none.
                JsonConvert.PopulateObject("{ \"Bleds\": \"1,2\", \"VerticalBleds\": \"2\" }", table);
                foreach (var count in new[] { 2, 3 })
                {
                    // Each pass reuses the measured matrix with only the first 2, then 3, marks.
                    // JE must still be computed for exactly that many.
                    var few = new AlignmentResult(result.Matrix, result.Marks.Take(count).ToList().AsReadOnly());
                    Service.CalculateJEPE(table, few);
                    Assert.Equal(count, few.JEError.Count);
                }
            }
            finally
            {
                job.JobType = before;
                JsonConvert.PopulateObject("{ \"Bleds\": \"\", \"VerticalBleds\": \"\" }", table);
            }
        }

        [Fact]
        public void MarksPushedOutOfViewAreLeftUnmatchedAndGoToTheManualMatch()
        {
            var table = Prepare(LayerSide.Front);
            // 3 mm to the right puts every mark outside the 4.2 mm wide view of its camera.
            _machine.Run("sim board Table1 3 0 0 1");
            var result = Align(table, out var marks);

            Assert.DoesNotContain(marks, m => m.Matched);
            // Empty and not null: Assert.Empty throws on null, so Align must have received a
            // dictionary.
            Assert.Empty(result);
            // Every unmatched mark is filed under the first local region's R, which holds when the
            // job has one region.
            var notMatched = marks.GroupBy(m => JobProviderService.Instance.LocalRegions.First().R).ToDictionary(g => g.Key, g => g.ToList());
            var asked = new List<string>();
            // Collects the names the service reports in the order it raises them. The final
            // assertion expects exactly the order of marks.
            EventHandler<AlignmentMarkManualMatchEventArgs> handler = (s, e) => asked.AddRange(e.NotMatchedMarks.SelectMany(r => r.Value).Select(m => m.MarkInfo.Name));
            Service.AlignmentMarkManualMatch += handler;
            try
            {
                // The start program's operator leaves the marks unmatched.
                Assert.False(Service.OnAlignmentMarksManualMatch(notMatched, table));
            }
            finally
            {
                // Removed in finally so later tests do not keep collecting into this list.
                Service.AlignmentMarkManualMatch -= handler;
            }
            Assert.Equal(marks.Select(m => m.MarkInfo.Name), asked);
        }

        [Fact]
        public void GroupingSortsRowsDownwardsAndBindsMarksAtTheSamePosition()
        {
            var table = Prepare(LayerSide.Front);
            var marks = Service.GetRegionMarks(table, JobProviderService.Instance.Layers[LayerSide.Front]).SelectMany(r => r.Value).ToList();
            var groups = Service.GroupMarks(table, marks);

            // Two rows (Y 390 then Y 10), each sorted by X; marks left of the middle go to the
            // left camera.
            Assert.Equal(new[] { "M3", "M4", "M7", "M8", "M11", "M12" }, groups[0].Select(m => m.MarkInfo.Name));
            Assert.Equal(new[] { "M1", "M2", "M5", "M6", "M9", "M10" }, groups[1].Select(m => m.MarkInfo.Name));
            // The first mark of a row goes to the left camera's coordinate and the sixth to the
            // right camera's.
            Assert.Equal(table.CoordAlgnmentLeft, groups[0][0].Coordinate);
            Assert.Equal(table.CoordAlgnmentRight, groups[0][5].Coordinate);

            // A second mark at M1's position is grabbed once and takes M1's result.
            var twin = new RuntimeMarkInfo(groups[1][0].MarkInfo, groups[1][0].IdealWorldPosition, groups[1][0].Lighting) { Coordinate = groups[1][0].Coordinate };
            var group = groups[1].Take(1).Concat(new[] { twin }).ToList();
            var y = CoordinatePositionHelper.ConvertExposureToAlignment(table, twin.Coordinate, twin.IdealWorldPosition, double.NaN).Y;
            // Grabbed alone with M1, at the twin's own alignment Y.
            Service.FindMark(table, group, twin.Coordinate.BeginMove(AxisType.Y, y));
            ZennenexHandle.WaitAll(group.Select(m => m.Handle), 3001);
            Assert.True(twin.Matched);
            // Element-wise comparison: the twin's found positions must equal M1's, not just be
            // close.
            Assert.Equal(group[0].RealWorldPosition_before, twin.RealWorldPosition_before);
        }
    
        [Fact]
        public void FlyPhotoGrabsEveryMarkOnThePulsesOfOnePass()
        {
            // Fly photo needs each camera's marks in one column: the four-corner job.
            var table = Prepare(LayerSide.Front, "DEMO-1S");
            // The photo mode and the cameras' trigger mode are restored in finally, as is the
            // table's context.
            var mode = AlignmentConfiguration.Instance.PhotoMode;
            var cameras = new[] { table.CoordAlgnmentLeft.TopCamera, table.CoordAlgnmentRight.TopCamera }.ToList();
            AlignmentConfiguration.Instance.PhotoMode = PhotoMode.FlyMode;
            // The workflow opens the table's trace file at its start; the fly steps write to it.
            ZennenexContext.Initialize("DEMO-1S_DEMO-1S-TOP_" + table.Name, table.Name);
            try
            {
                // 靶点分配坐标系 and 移动X初对位位置 in fly mode.
                var marks = Service.GetRegionMarks(table, JobProviderService.Instance.Layers[LayerSide.Front]).SelectMany(r => r.Value).ToList();
                // Fly grouping first, then row grouping inside each fly group. One fly group is
                // expected, with the upper row M27 M28 ahead of M25 M26.
                var flyGroups = Service.FlyGroupMarks(table, marks).Select(g => Service.GroupMarks(table, g)).ToList();
                Assert.Single(flyGroups);
                Assert.Equal(new[] { "M27 M28", "M25 M26" }, flyGroups[0].Select(row => string.Join(" ", row.Select(m => m.MarkInfo.Name))));
                Service.moveX(table, flyGroups[0]);
                // moveX stores its handle in the table context under "move_x". X must be in place
                // before the Y pass starts.
                ZennenexContext.Get<ZennenexHandle>(table.Name, "move_x").WaitDone(20000);

                // The workflow's trigger table: one pulse per row of paired marks, top row first,
                // frames keyed by pulse index; the last entry is where the pass ends.
                var triggers = new List<double>();
                var left = new Dictionary<int, RuntimeMarkInfo>();
                var right = new Dictionary<int, RuntimeMarkInfo>();
                foreach (var row in flyGroups[0])
                {
                    // Both marks of a row share one trigger Y, their mean alignment Y, which each
                    // mark also keeps through SetAligmentPos.
                    var y = row.Average(m => CoordinatePositionHelper.ConvertExposureToAlignment(table, m.Coordinate, m.IdealWorldPosition).Y);
                    row.ForEach(m => m.SetAligmentPos(y));
                    // The pulse index is the trigger count before this row is added, so the top
                    // row is frame 0 and the next row frame 1.
                    left.Add(triggers.Count, row.Single(m => m.Coordinate == table.CoordAlgnmentLeft));
                    right.Add(triggers.Count, row.Single(m => m.Coordinate == table.CoordAlgnmentRight));
                    triggers.Add(y);
                }
                var lowest = triggers.Min();
                // The pass starts 40 beyond the highest trigger and ends 40 beyond the lowest, so
                // the axis reaches speed before the first pulse and runs past the last one.
                table.CoordAlgnmentLeft.BeginMove(AxisType.Y, triggers.Max() + 40).WaitDone(8000);
                triggers.Add(lowest - 40);

                // Trigger mode is on only for the pass; it is also switched off in finally in case
                // the pass throws.
                cameras.ForEach(c => c.TriggerMode = true);
                Service.FlyPhotoFindMark(table, triggers, PluginHelper.QueryPlugin<IPulseTrigger>(), left, right, cameras, true);
                cameras.ForEach(c => c.TriggerMode = false);
                // Every mark's handle is awaited; Matched and the found positions are only read
                // afterwards.
                ZennenexHandle.WaitAll(marks.Select(m => m.Handle), 3002);

                // The camera ending below the lowest trigger shows the whole pass ran.
                Assert.True(table.CoordAlgnmentLeft.GetIdealPos().Y < lowest);
                var expected = Placement(table, Shipped);
                Assert.All(marks, m =>
                {
                    Assert.True(m.Matched, m.MarkInfo.Name);
                    // Exactly one found position per mark. It is compared with the ideal position
                    // placed by the shipped placement, in µm against RegistrationJE.
                    var error = m.RealWorldPosition_before.Single().GetDistance(expected.Transform(m.IdealWorldPosition));
                    Assert.True(error * 1000 < JobProviderService.Instance.CurrentJob.RegistrationJE, m.MarkInfo.Name + " " + error);
                });
            }
            finally
            {
                cameras.ForEach(c => c.TriggerMode = false);
                AlignmentConfiguration.Instance.PhotoMode = mode;
                ZennenexContext.Clear(table.Name);
            }
        }
    
        [Fact]
        public void BledLocationCorrectionMeasuresWhereTheBledLightNowFalls()
        {
            var table = Prepare(LayerSide.Front);
            var camera = (StubCamera)table.CoordAlgnmentLeft.TopCamera;
            // The first two values are the spot's X and Y. The third is passed back unchanged in
            // both sim bled commands.
            var spot = camera.BledSpot;
            // This calibration file is rewritten by the service. Its text is saved here and
            // written back in finally.
            var path = Path.Combine(FileSystem.ConfigsPath, "calibration", "BledLocationCalibrationResult.json");
            var saved = File.ReadAllText(path);
            try
            {
                // B1's light, checked by the left camera, now falls 40 µm right and 25 µm down.
                _machine.Run(string.Format(CultureInfo.InvariantCulture, "sim bled {0} {1} {2} {3}", camera.Name, spot[0] + 0.04, spot[1] - 0.025, spot[2]));
                // Only B1 and B2 are asked for, by name.
                var bleds = new[] { "B1", "B2" }.Select(n => new BledDoInnerMark { Bled = new BledInfo { Name = n } }).ToArray();
                // Given by ref, so the service may hand back another array.
                Service.CorrectBledLocation(table, ref bleds);

                // The file is an array of records keyed by BLedName, each with a two-value
                // BledSupOffset.
                var offsets = JArray.Parse(File.ReadAllText(path)).ToDictionary(r => (string)r["BLedName"], r => r["BledSupOffset"].ToObject<double[]>());
                var nominal = new PointD(spot[0], spot[1]);
                // The expected offset is the spot's shift converted from alignment to exposure
                // coordinates. Taking the difference of two conversions cancels everything but the
                // shift.
                var moved = CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, nominal.Offset(0.04, -0.025))
                    - CoordinatePositionHelper.ConverAlignmentToExposure(table, table.CoordAlgnmentLeft, nominal);
                Assert.True(Math.Abs(offsets["B1"][0] - moved.X) < 1e-3 && Math.Abs(offsets["B1"][1] - moved.Y) < 1e-3, string.Join(" ", offsets["B1"]));
                // B2 has not moved; Table2's B3 was not asked for.
                Assert.All(offsets["B2"], v => Assert.True(Math.Abs(v) < 1e-3, v.ToString()));
                // Exactly zero: a BLED not asked for keeps its stored offset untouched.
                Assert.Equal(new[] { 0.0, 0.0 }, offsets["B3"]);
            }
            finally
            {
                // Puts the spot back before the file, so no later measurement sees the moved
                // light.
                _machine.Run(string.Format(CultureInfo.InvariantCulture, "sim bled {0} {1} {2} {3}", camera.Name, spot[0], spot[1], spot[2]));
                File.WriteAllText(path, saved);
                // The same call follows each rewrite of this file in these tests; here it runs
                // after the saved text is restored.
                CalibrationResultHelper.GetResults<BledLocationCalibrationResult>(null, false, true);
            }
        }
    
        [Fact]
        public void BledSupplementaryMarksTakeTheirOwnCalibration()
        {
            var table = Prepare(LayerSide.Front);
            var path = Path.Combine(FileSystem.ConfigsPath, "calibration", "BledLocationCalibrationResult.json");
            var saved = File.ReadAllText(path);
            try
            {
                // A B12 stored before B1, with an exposure time of its own.
                var results = JArray.Parse(saved);
                // The copy of the first record keeps all its fields except the name and exposure
                // time.
                var b12 = results[0].DeepClone();
                b12["BLedName"] = "B12";
                b12["bledSupExposureTime"] = 900.0;
                // Inserted first, so a lookup that took the first record whose name starts with
                // "B1" would find B12.
                results.Insert(0, b12);
                File.WriteAllText(path, results.ToString());
                CalibrationResultHelper.GetResults<BledLocationCalibrationResult>(null, false, true);

                var mark = new RuntimeMarkInfo(new EntityMarkInfo { Name = "B1", Width = 0.3, Height = 0.3 }, new PointD(300, 10), LightingType.CoaxialLightOn) { Coordinate = table.CoordAlgnmentLeft };
                Service.ExtractorBledSupMarkInfo(table, mark);
                // 500 rather than B12's 900: the camera gets B1's own exposure time.
                Assert.Equal(500, table.CoordAlgnmentLeft.TopCamera.ExposureTime);

                // Without calibration results the preparation keeps no marks and nothing is measured.
                Service.PhotoBledSupToMarkInfo(new List<BledLocationCalibrationResult>(), table, 2);
                Assert.Null(Service.BledSupCompen(new List<BledLocationCalibrationResult>(), table));
            }
            finally
            {
                File.WriteAllText(path, saved);
                CalibrationResultHelper.GetResults<BledLocationCalibrationResult>(null, false, true);
            }
        }

        [Fact]
        public void FixedScaleModeReplacesTheMeasuredScaleByTheJobs()
        {
            var table = Prepare(LayerSide.Front);
            var result = Align(table, out _);
            var job = JobProviderService.Instance.CurrentJob;
            // The three job values are saved as one tuple and restored by tuple assignment in
            // finally.
            var before = (job.RegistrationScaleMode, job.RegistrationScaleX, job.RegistrationScaleY);
            try
            {
                job.RegistrationScaleMode = ScaleMode.补偿涨缩;
                job.RegistrationScaleX = 1.0002;
                job.RegistrationScaleY = 0.9997;
                var centre = table.Geometrics.Center;
                // The measured matrix's image of the graphics centre, taken before the scale is
                // replaced.
                var placed = result.First().Value.Matrix.Transform(centre);
                Service.TransformScaleToItem(PointD.Zero, table, null, result);

                var matrix = result.First().Value.Matrix;
                // Compared to 9 decimal places: the job's fixed scales must replace the measured
                // ones exactly.
                Assert.Equal(1.0002, matrix.ScaleX, 9);
                Assert.Equal(0.9997, matrix.ScaleY, 9);
                // The table's graphics centre stays where the measured matrix put it.
                Assert.True(matrix.Transform(centre).GetDistance(placed) < 1e-9);
            }
            finally
            {
                (job.RegistrationScaleMode, job.RegistrationScaleX, job.RegistrationScaleY) = before;
            }
        }

        [Fact]
        public void InnerOuterSemiAutoTakesTheUpstreamOuterScaleOnTheOuterSideOnly()
        {
            var table = Prepare(LayerSide.Front);
            // Outer results come from the front side and inner results from the inner side, both
            // aligned on the same table.
            var outer = Align(table, out _);
            table.CurrentLayserSide = LayerSide.Inner;
            var inner = Align(table, out _);
            var job = JobProviderService.Instance.CurrentJob;
            var before = (job.RegistrationScaleMode, job.JobType, OnlineConfiguration.Instance.OnlineMode);
            try
            {
                job.RegistrationScaleMode = ScaleMode.内外层半自动;
                job.JobType = JobType.Production;
                // OnlineMode is set by JSON population and put back the same way in finally.
                JsonConvert.PopulateObject("{ \"OnlineMode\": true }", OnlineConfiguration.Instance);
                // What the online flow stores from the upstream machine's record of the board.
                ZennenexContext.Set(table.Name, "UpouterAScale", (1.0003, 0.9998));
                // Reference kept to check the inner side's matrix object is left in place.
                var innerMatrix = inner.First().Value.Matrix;

                Service.TransformScaleToItem(PointD.Zero, table, null, inner);
                // The side is switched before the outer call, since the choice depends on the
                // table's current side.
                table.CurrentLayserSide = LayerSide.Out;
                Service.TransformScaleToItem(PointD.Zero, table, null, outer);

                Assert.Same(innerMatrix, inner.First().Value.Matrix);
                Assert.Equal(1.0003, outer.First().Value.Matrix.ScaleX, 9);
                Assert.Equal(0.9998, outer.First().Value.Matrix.ScaleY, 9);

                // Offline the outer side takes the scale of the record the inner side stored, here
                // with a scale of its own.
                JsonConvert.PopulateObject("{ \"OnlineMode\": false }", OnlineConfiguration.Instance);
                // Stored matrices carry a scale of 1.0001 by 0.9999, so taking the upstream pair
                // instead would fail the check.
                ZennenexContext.SetAlignment(table.Name, "Last_alignmentResult_A", inner.ToDictionary(r => r.Key, r => new AlignmentResult(Matrix.CreateDefault().Scale(1.0001, 0.9999), r.Value.Marks)));
                Service.TransformScaleToItem(PointD.Zero, table, null, outer);
                Assert.Equal(1.0001, outer.First().Value.Matrix.ScaleX, 9);
                Assert.Equal(0.9999, outer.First().Value.Matrix.ScaleY, 9);
            }
            finally
            {
                (job.RegistrationScaleMode, job.JobType) = (before.RegistrationScaleMode, before.JobType);
                ZennenexContext.Clear(table.Name, "UpouterAScale");
                // The stored record is reset to null and the context key cleared, so no later test
                // picks them up.
                ZennenexContext.SetAlignment<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "Last_alignmentResult_A", null);
                JsonConvert.PopulateObject("{ \"OnlineMode\": " + before.OnlineMode.ToString().ToLowerInvariant() + " }", OnlineConfiguration.Instance);
            }
        }

        [Fact]
        public void MeasuringOnlineScalesTheGraphicsToThePreMeasuredBoard()
        {
            var table = Prepare(LayerSide.Front);
            var result = Align(table, out _);
            var job = JobProviderService.Instance.CurrentJob;
            var before = (job.RegistrationScaleMode, job.PreMeasuredWidth, job.PreMeasuredHeight);
            try
            {
                job.RegistrationScaleMode = ScaleMode.SCALE2STANDART_SAEPARATION;
                job.PreMeasuredWidth = 600.12;
                job.PreMeasuredHeight = 399.94;
                // Reference to the matrix before the call; its scales are the base the expected
                // ones are built on.
                var measured = result.First().Value.Matrix;
                // 固定涨缩配置 takes this path when the line measures boards (NeedMeasure).
                var geoms = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[LayerSide.Front]].GetRect();
                Service.OnlineAutoMeasureFixScale(table, geoms, result);

                // The 600 x 400 graphics grow to the measured board on top of the measured scale.
                var matrix = result.First().Value.Matrix;
                // Expected scale is the measured one times measured over nominal size. For
                // example, a measured ScaleX of 1.00005 gives 1.00005 × 600.12 / 600 = 1.00025001.
                Assert.Equal(measured.ScaleX * 600.12 / 600, matrix.ScaleX, 9);
                Assert.Equal(measured.ScaleY * 399.94 / 400, matrix.ScaleY, 9);
            }
            finally
            {
                (job.RegistrationScaleMode, job.PreMeasuredWidth, job.PreMeasuredHeight) = before;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Services;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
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

        private readonly MachineFixture _machine;

        public AlignmentTests(MachineFixture machine)
        {
            _machine = machine;
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
        }

        public void Dispose()
        {
            _machine.Run("sim board Table1 " + string.Join(" ", Shipped));
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
        }

        private static AlignmentService Service => AlignmentService.Instance;

        /// <summary>
        /// What the workflow does before alignment: the job loaded, the table's side and
        /// coordinates set, and each region's default matrix (here the mark coordinates are region
        /// coordinates).
        /// </summary>
        private ITableConfiguration Prepare(LayerSide side)
        {
            _machine.Run("load DEMO-2S");
            var table = _machine.Table("Table1");
            table.CurrentLayserSide = side;
            ZennenexContext.SetCoordinate(table.Name, CoorManager.Instance.Coordinates.Where(c => c.PlatformName.Contains(table.Name)));
            ZennenexContext.SetDefaultMatrices(table.Name, JobProviderService.Instance.LocalRegions.ToDictionary(r => r.R, r => Matrix.CreateDefault()));
            return table;
        }

        /// <summary>The workflow's steps from 靶点分组 to 应用对位结果 in select-photo mode.</summary>
        private IDictionary<(RectD, RectD), AlignmentResult> Align(ITableConfiguration table, out List<RuntimeMarkInfo> marks)
        {
            var tupleMarks = Service.GetRegionMarks(table, JobProviderService.Instance.Layers[table.CurrentLayserSide]);
            marks = tupleMarks.SelectMany(r => r.Value).ToList();
            var groups = Service.GroupMarks(table, marks);
            Service.moveX(table, groups.First());
            foreach (var group in groups)
            {
                var y = group.Average(m => CoordinatePositionHelper.ConvertExposureToAlignment(table, m.Coordinate, m.IdealWorldPosition, double.NaN).Y);
                Service.FindMark(table, group, group[0].Coordinate.BeginMove(AxisType.Y, y));
            }
            foreach (var group in groups)
                ZennenexHandle.WaitAll(group.Select(m => m.Handle), 3001);
            // 靶点筛选: a matched mark takes the position it was found at.
            foreach (var mark in marks.Where(m => m.Matched))
                mark.RealWorldPosition = mark.RealWorldPosition_before[0];
            var passed = tupleMarks.Where(t => t.Value.Any(m => m.Matched)).ToDictionary(t => t.Key,
                t => (IReadOnlyList<RuntimeMarkInfo>)t.Value.Where(m => m.Matched).ToList().AsReadOnly());
            var transforms = Service.CalculateAlignmetResultWithPart(table, passed);
            return transforms?.ToDictionary(t => t.Key, t => new AlignmentResult(t.Value.Item1, t.Value.Item2.ToList().AsReadOnly()));
        }

        /// <summary>The placement as a matrix on exposure coordinates, as the camera stand-in lays the board.</summary>
        private static Matrix Placement(ITableConfiguration table, double[] p)
        {
            var lol = table.LocatorLocation;
            return Matrix.CreateDefault().Offset(-lol.X, -lol.Y).Scale(p[3], p[3]).Rotate(p[2] * Math.PI / 180).Offset(lol.X + p[0], lol.Y + p[1]);
        }

        [Fact]
        public void RegionAlignmentRecoversThePlacementOfTheBoard()
        {
            var table = Prepare(LayerSide.Front);
            var result = Align(table, out var marks);

            Assert.All(marks, m => Assert.True(m.Matched, m.MarkInfo.Name));
            // One result per partition of the region, all from the region's 12 marks.
            Assert.Equal(3, result.Count);
            var lol = table.LocatorLocation.ToVector();
            var expected = Placement(table, Shipped);
            foreach (var mark in marks)
            {
                var found = result.First().Value.Matrix.Transform(mark.GetCamPosition());
                var truth = expected.Transform(mark.GetCamPosition() + lol);
                Assert.True(found.GetDistance(truth) * 1000 < JobProviderService.Instance.CurrentJob.RegistrationJE, mark.MarkInfo.Name + " " + found + " " + truth);
            }
        }
    
        [Fact]
        public void JeAndPeAreComputedForEveryMatchedMarkAndJudgedAgainstTheJob()
        {
            var table = Prepare(LayerSide.Reverse);
            var result = Align(table, out var marks);
            var geoms = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[LayerSide.Reverse]].GetRect();
            Service.ApplyScaleSettingsWithPart(table, geoms, result);
            foreach (var item in result.Values)
                Service.CalculateJEPE(table, item, true);

            var job = JobProviderService.Instance.CurrentJob;
            var first = result.Values.First();
            Assert.Equal(12, first.JEError.Count);
            // 12 marks give 66 pairs, each stored once under its first mark.
            Assert.Equal(66, first.PEError.Values.Sum(p => p.Count));
            Assert.All(first.JEError.Values, je => Assert.True(Math.Abs(je.JED) < job.RegistrationJE, je.ToString()));
            Assert.All(first.PEError.Values.SelectMany(p => p.Values), pe => Assert.True(Math.Abs(pe.PED) < job.RegistrationPE, pe.ToString()));
            Assert.True(Service.CheckAgainAlignemntResult(table, result));
        }

        [Fact]
        public void MarksPushedOutOfViewAreLeftUnmatchedAndGoToTheManualMatch()
        {
            var table = Prepare(LayerSide.Front);
            // 3 mm to the right puts every mark outside the 4.2 mm wide view of its camera.
            _machine.Run("sim board Table1 3 0 0 1");
            var result = Align(table, out var marks);

            Assert.DoesNotContain(marks, m => m.Matched);
            Assert.Empty(result);
            var notMatched = marks.GroupBy(m => JobProviderService.Instance.LocalRegions.First().R).ToDictionary(g => g.Key, g => g.ToList());
            var asked = new List<string>();
            EventHandler<AlignmentMarkManualMatchEventArgs> handler = (s, e) => asked.AddRange(e.NotMatchedMarks.SelectMany(r => r.Value).Select(m => m.MarkInfo.Name));
            Service.AlignmentMarkManualMatch += handler;
            try
            {
                // The start program's operator leaves the marks unmatched.
                Assert.False(Service.OnAlignmentMarksManualMatch(notMatched, table));
            }
            finally
            {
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
            Assert.Equal(table.CoordAlgnmentLeft, groups[0][0].Coordinate);
            Assert.Equal(table.CoordAlgnmentRight, groups[0][5].Coordinate);

            // A second mark at M1's position is grabbed once and takes M1's result.
            var twin = new RuntimeMarkInfo(groups[1][0].MarkInfo, groups[1][0].IdealWorldPosition, groups[1][0].Lighting) { Coordinate = groups[1][0].Coordinate };
            var group = groups[1].Take(1).Concat(new[] { twin }).ToList();
            var y = CoordinatePositionHelper.ConvertExposureToAlignment(table, twin.Coordinate, twin.IdealWorldPosition, double.NaN).Y;
            Service.FindMark(table, group, twin.Coordinate.BeginMove(AxisType.Y, y));
            ZennenexHandle.WaitAll(group.Select(m => m.Handle), 3001);
            Assert.True(twin.Matched);
            Assert.Equal(group[0].RealWorldPosition_before, twin.RealWorldPosition_before);
        }
    
        [Fact]
        public void FixedScaleModeReplacesTheMeasuredScaleByTheJobs()
        {
            var table = Prepare(LayerSide.Front);
            var result = Align(table, out _);
            var job = JobProviderService.Instance.CurrentJob;
            var before = (job.RegistrationScaleMode, job.RegistrationScaleX, job.RegistrationScaleY);
            try
            {
                job.RegistrationScaleMode = ScaleMode.补偿涨缩;
                job.RegistrationScaleX = 1.0002;
                job.RegistrationScaleY = 0.9997;
                var centre = table.Geometrics.Center;
                var placed = result.First().Value.Matrix.Transform(centre);
                Service.TransformScaleToItem(PointD.Zero, table, null, result);

                var matrix = result.First().Value.Matrix;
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
    }
}

/*
 * Covers loading and unloading jobs through the shell, and the layers, partitions, marks,
 * transforms and regions the job service derives from a loaded job. Some tests use copies of
 * shipped jobs that TestJobs.Copy edits. The constructor clears every current alarm so alarm
 * checks see only what the test raised. The ShippedJobs field writes jobs.json back when xUnit
 * disposes the test, because loads and state changes write to it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zennenex.Database;
using Zennenex.Entities.ZennenexJob;
using Zennenex.JobDesigner.ViewModel;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Utity;
using Zennenex.Product.Alarm;
using Zennenex.Services.Job;

namespace Zennenex.Tests
{
    /// <summary>The job list's commands and the loading rules of the job service.</summary>
    [Collection("machine")]
    public class JobTests : IDisposable
    {
        private readonly MachineFixture _machine;
        private readonly ShippedJobs _jobsFile = new ShippedJobs();

        public JobTests(MachineFixture machine)
        {
            _machine = machine;
            // Every current alarm ID is removed with this test as owner.
            AlarmHelper.Instance.Remove(this, AlarmHelper.Instance.CurrentAlarms.Select(a => a.ID).ToArray());
        }

        public void Dispose()
        {
            _jobsFile.Dispose();
        }

        private static JobProviderService Jobs => JobProviderService.Instance;

        [Fact]
        public void LoadBuildsPartitionsFromTheDivideLinesAndTheBoardRegion()
        {
            var text = _machine.Run("load DEMO-2S");
            Assert.Contains("current job: DEMO-2S", text);
            // DEMO-2S has one front and one reverse layer.
            Assert.Equal(2, Jobs.Layers.Count);
            foreach (var side in new[] { LayerSide.Front, LayerSide.Reverse })
            {
                // Two column lines at X 200 and 400 cut the 600 wide graphic into three cells,
                // closed by its edges widened by 0.1.
                var cells = Jobs.Partitions[side].ToList();
                Assert.Equal(new[] { 0, 1, 2 }, cells.Select(c => c.No));
                // Rounding to 6 places drops floating noise: the first left edge is 0 − 0.1 and
                // the last right edge is 600 + 0.1.
                Assert.Equal(new[] { -0.1, 200, 400 }, cells.Select(c => Math.Round(c.R.Left, 6)));
                Assert.Equal(new[] { 200, 400, 600.1 }, cells.Select(c => Math.Round(c.R.Right, 6)));
                // The 400-high graphic widened by 0.1 at both edges gives 400 + 2 × 0.1 = 400.2.
                Assert.Equal(400.2, cells[0].R.Height, 6);
            }
            // Assert.Single fails unless there is exactly one region, and returns it.
            var region = Assert.Single(Jobs.LocalRegions);
            Assert.Equal(DefaultExposurePos.BottonLeft, region.Pos);
            Assert.Equal(new RectD(0, 0, 600, 400), region.R);
            Assert.Equal(new RectD(0, 0, 600, 400), Jobs.PcbRegion);
        }

        [Fact]
        public void UnloadWritesTheJobStateBackToTheJobsFile()
        {
            _machine.Run("load DEMO-1S");
            Jobs.ChangeJobState(JobState.JobRuning);
            // The state change reaches jobs.json at once; StoredState reads the file, not the
            // service's memory.
            Assert.Equal(JobState.JobRuning, StoredState("DEMO-1S"));

            Assert.Contains("current job: none", _machine.Run("unload DEMO-1S"));
            Assert.Null(Jobs.CurrentJob);
            // Unload writes Waiting back to the stored job.
            Assert.Equal(JobState.Waiting, StoredState("DEMO-1S"));
        }

        [Fact]
        public void ALoadJobMessageFromTheQueueLoadsTheJob()
        {
            // Both demo jobs are unloaded so that only the queue message can make a job current.
            _machine.Run("unload DEMO-2S");
            _machine.Run("unload DEMO-1S");
            _machine.Run("sim mq loadjob DEMO-2S");
            // The null-conditional turns a missing current job into a failed comparison instead of
            // an exception.
            Assert.Equal("DEMO-2S", Jobs.CurrentJob?.Name);
        }

        [Fact]
        public void AJobWithTooFewMarksRaisesAlarm7013AndLeavesNoCurrentJob()
        {
            string text = null;
            // The load shows a message box, which is answered so the command can return.
            Dialogs.Answer(() => text = _machine.Run("load DEMO-FEWMARKS"));
            // No "error:" means the shell command itself succeeded even though the job was
            // refused.
            Assert.DoesNotContain("error:", text);
            Assert.Contains("alarm 7013", text);
            Assert.Contains("current job: none", text);
            Assert.Contains(AlarmHelper.Instance.CurrentAlarms, a => a.ID == 7013);
        }

        [Fact]
        public void ARegistrationJobNeedsOneLayerOnEachSide()
        {
            // Without a reverse layer alarm 7017 is raised, without a front one 7016; the job
            // still loads with the side it has.
            foreach (var (keep, alarm, other) in new[] { (LayerSide.Front, 7017, 7016), (LayerSide.Reverse, 7016, 7017) })
            {
                // The cast gives each side's copy its own name.
                var name = "REG-ONLY-" + (int)keep;
                TestJobs.Copy("DEMO-2S", name, j => j.JobType = JobType.Registration, l => l.LayerSide == keep);
                TestJobs.Load(name);
                Assert.Equal(name, Jobs.CurrentJob?.Name);
                Assert.Equal(new[] { keep }, Jobs.Layers.Keys);
                Assert.Contains(AlarmHelper.Instance.CurrentAlarms, a => a.ID == alarm);
                Assert.DoesNotContain(AlarmHelper.Instance.CurrentAlarms, a => a.ID == other);
                // The next iteration's `other` is this iteration's alarm, so it must be removed
                // here or that check would fail.
                AlarmHelper.Instance.Remove(this, alarm);
            }
        }

        [Theory]
        [InlineData(RotateFlipType.RotateNoneFlipX, 500 - 10, 10)]
        [InlineData(RotateFlipType.Rotate90FlipNone, -10, 10)]
        public void TheGraphicsRotateFlipTurnsTheMarks(RotateFlipType flip, double x, double y)
        {
            // DEMO-1S: graphic 500 x 400 at the origin, a mark at (10, 10). A mirror turns it
            // about the graphic's centre, a rotation about the origin.
            var name = "FLIP-" + flip;
            // RotateNoneFlipX mirrors x about 250: 250 + (250 − 10) = 490. Rotate90FlipNone maps
            // (x, y) to (−y, x), so (10, 10) becomes (−10, 10).
            TestJobs.Copy("DEMO-1S", name, editGeoms: g => g.RotateType = (int)flip);
            TestJobs.Load(name);
            var mark = Jobs.Marks.First().Value[LayerSide.Front].OrderBy(m => m.CenterX + m.CenterY).First();
            var turned = Jobs.LayerTransform[LayerSide.Front].Transform(new PointD(10, 10));
            Assert.Equal(x, turned.X, 6);
            Assert.Equal(y, turned.Y, 6);
            // The loaded marks must contain one at the turned position, matching the layer
            // transform.
            Assert.Contains(Jobs.Marks.First().Value[LayerSide.Front], m => Math.Abs(m.CenterX - x) < 1e-6 && Math.Abs(m.CenterY - y) < 1e-6);
        }

        [Theory]
        // Valid area 600 x 700, gaps 5, margins 10 (configs/alignment.json), boards 250 x 300:
        // cells of 287.5 x 680 (1x2) or 287.5 x 337.5 (2x2); each board sits in the cell corner
        // its exposure position names.
        [InlineData(1, 2, "BottonRight 47.5,10;BottonLeft 302.5,10")]
        [InlineData(2, 2, "TopRight 47.5,47.5;TopLeft 302.5,47.5;BottonRight 47.5,352.5;BottonLeft 302.5,352.5")]
        public void PanelsArrangeTheBoardsInTheValidArea(int rows, int cols, string expected)
        {
            var name = string.Format("PANEL-{0}x{1}", rows, cols);
            // Cell width is (600 − 2 × 10 − 5) / 2 = 287.5. The left cell spans 10..297.5, so a
            // board flush with its right edge starts at 297.5 − 250 = 47.5; the right cell starts
            // at 10 + 287.5 + 5 = 302.5. With two rows, the first spans 10..347.5 (a board at its
            // far edge starts at 347.5 − 300 = 47.5) and the second starts at 352.5.
            TestJobs.Copy("DEMO-1S", name, j =>
            {
                j.FormatRows = rows;
                j.FormatCols = cols;
                j.FormatWidth = 250;
                j.FormatHeight = 300;
            });
            TestJobs.Load(name);
            Assert.Equal(name, Jobs.CurrentJob?.Name);
            // InvariantCulture keeps the decimal point in values such as 47.5.
            var regions = string.Join(";", Jobs.LocalRegions.Select(r => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1},{2}", r.Pos, r.R.Left, r.R.Bottom)));
            Assert.Equal(expected, regions);
            Assert.All(Jobs.LocalRegions, r => Assert.Equal(new SizeD(250, 300), r.R.Size));
        }

        private static JobState StoredState(string name)
        {
            // A new JobDatabase is opened on each call, so the state returned is what is on disk.
            var file = new JobDatabase(Path.Combine(FileSystem.ConfigsPath, "jobs.json"));
            return file.Query<EntityJob>(j => j.Name == name).Single().State;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Zennenex.CalibrationLib.BLedLocationCalibration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Plugin.Common.Plugins.Electrolic.BLed;
using Zennenex.Product;
using Zennenex.Product.Flow;
using Zennenex.Product.Plugin;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;

namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// 内层A面BLED打靶: the marks the table's BLEDs burn into the resist of an inner layer's A side,
    /// which the B side is later aligned to.
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Fills the BLEDs that mark this board: only on the A side of an inner job. They are the
        /// table's BLEDs (and its vertical BLEDs when the board is high enough) that have a location
        /// calibration, placed in exposure coordinates; those calibrated with a check are measured
        /// again first. Otherwise bleds stays null.
        /// </summary>
        private void DoInnerASideMarking(ITableConfiguration table, ref BledDoInnerMark[] bleds)
        {
            var job = JobProviderService.Instance.CurrentJob;
            if (table.CurrentLayserSide != LayerSide.A || (job.JobType != JobType.内层 && job.JobType != JobType.BottomInner))
                return;
            var numbers = table.Bleds.Split(',').AsEnumerable();
            if (table.VerticalBleds != "" && job.FormatHeight >= table.VerticalBledsMinHeight)
                numbers = numbers.Concat(table.VerticalBleds.Split(','));
            var names = numbers.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => "B" + n.Trim()).ToList();
            var results = CalibrationResultHelper.GetResults<BledLocationCalibrationResult>()
                .Where(r => names.Contains(r.BLedName))
                .GroupBy(r => r.BLedName).Select(g => g.First()).ToList();
            var coords = ZennenexContext.GetCoordinate(table.Name).ToList();
            bleds = results.Select(r =>
            {
                var coord = coords.First(c => c.Name == r.CoordName);
                return new BledDoInnerMark(new BledInfo { Name = r.BLedName },
                    CoordinatePositionHelper.ConverAlignmentToExposure(table, coord, r.bledLocation), r.bledDiameter, coord);
            }).ToArray();
            if (results.Any(r => r.CheBled))
                AlignmentService.Instance.CorrectBledLocation(table, ref bleds);
            Info(table.Name, "内层A面打靶BLED:{0}", bleds.Aggregate(string.Empty, (s, b) => s + $"{b.Bled.Name}:{b.LocationInExposure.DecimalPoint(5)};"));
        }

        /// <summary>
        /// Burns the marks: lights the BLEDs for the resist's BLED time (s) and switches them off,
        /// timed on BledMarkingWatches for the table. Nothing is done when there are none.
        /// </summary>
        private void InnerASideOpenBled(ITableConfiguration table, BledDoInnerMark[] bleds)
        {
            if (bleds == null || bleds.Length == 0)
                return;
            var controller = PluginHelper.QueryPlugin<IBLedController>(FilterAddonState.ValidWork);
            var watch = BledMarkingWatches.AddOrUpdate(table.Name, n => Stopwatch.StartNew(), (n, w) => { w.Restart(); return w; });
            try
            {
                foreach (var b in bleds)
                    controller.Open(b.Bled.Name, true);
                Thread.Sleep(TimeSpan.FromSeconds(JobProviderService.Instance.CurrentJob.ResistBledSpan));
            }
            finally
            {
                foreach (var b in bleds)
                    controller.Open(b.Bled.Name, false);
                watch.Stop();
                Info(table.Name, "BLED打靶完成,耗时:{0:F3}s", watch.Elapsed.TotalSeconds);
            }
        }
    }
}

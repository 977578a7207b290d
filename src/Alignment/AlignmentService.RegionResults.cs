/*
 * Turns matched alignment marks into transformation matrices for each board region, and for each
 * partition where partitions apply. For plan jobs that need alignment, the inner alignment from
 * CalculateInnerAlignmentResult is multiplied by an offset matrix. That offset is loaded from a
 * CSV whose name is built from B-LED calibration results that match the mark spacing. Otherwise
 * the job's registration scale mode picks a similarity, linear (affine) or non-linear (projective)
 * fit, or none. CalculateAlignmentFromPoints does the same from raw point lists, and
 * RegionAlignmentWorkingWithoutAlignmentWithPart skips measurement and shifts the default matrices
 * by the locator location.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Zennenex.Kernal;
using Zennenex.Kernal.Utity;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.Entities;
using Zennenex.CalibrationLib;
using Zennenex.CalibrationLib.BLedLocationCalibration;
using Zennenex.JobCommonUI.ViewModels.Flow;
using Zennenex.Localization;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using static Zennenex.Kernal.Utity.SimpleMath;
using Zennenex.CalibrationLib.CameraLocationCalibration;
using Zennenex.CalibrationLib.CameraPositionOfLaserCalibration;
using Zennenex.Product.Flow;
using Zennenex.Cam.DataObject;
using Zennenex.Product.Output;
using Zennenex.Services.Job;
using System.Windows.Forms;

namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// 得到内层偏移矩阵
        /// </summary>
        Matrix GetInnerOffsetMatrix3Points(ITableConfiguration platform,double length,double height)
        {
            // The configs folder is resolved one level above the executable's folder.
            // offSetFileName starts as the bare folder path and gets a file name only when a B-LED
            // pair matches, so with no match the read below is given the folder path.
            var folder = System.Windows.Forms.Application.StartupPath + @"\..\configs\";
            var offSetFileName = folder;
            // A distance d matches length L when L-20 < d < L+20, with exclusive bounds. With L =
            // 300, a distance of 285 matches but 320 does not; height is checked the same way.
            var lengthTolerance = 20;
            var heightTolerance = 20;
            // Every table is scanned, but a matching pair sets the file name only on the table
            // whose Name equals platform.Name. When several pairs match, the last one reached in
            // loop order wins.
            foreach (var tb in TableManager.Instance.Tables)
            {
                // Bleds and VerticalBleds are comma-separated lists; prefixing "B" turns each
                // entry into the BLedName used by the calibration results.
                var bleds = tb.Bleds.Split(',').ToList();
                var verbleds = tb.VerticalBleds.Split(',').ToList();
                var bledNames = bleds.Select(c => "B" + c);
                var allResults = CalibrationResultHelper.GetResults<BledLocationCalibrationResult>().Where(c => bledNames.Contains(c.BLedName));
                var dic = new Dictionary<string, PointD>();
                // When one B-LED has several calibration results, only the first one enumerated is
                // kept.
                allResults.ForAll(r => { if (!dic.ContainsKey(r.BLedName)) { dic.Add(r.BLedName, r.bledLocation); } });
                var bledpos = dic.OrderBy(c => c.Value.X).ToArray();
                // A table without a calibrated B-LED has no pair and is passed over. bledpos[0] is
                // the leftmost B-LED, and every distance below is measured from it.
                if (bledpos.Length == 0) continue;
                var bledFirstPos = bledpos[0];
                // Distances run from the leftmost B-LED to each other horizontal B-LED, keyed by
                // name; Skip(1) keeps the origin from being paired with itself.
                var bleddistance = bledpos.Skip(1).ToDictionary(c => c.Key, c =>
                {
                    return bledFirstPos.Value.GetDistance(c.Value);
                });
                var verticalBledNames = verbleds.Select(c => "B" + c);
                var verticalBleds = CalibrationResultHelper.GetResults<BledLocationCalibrationResult>().Where(c => verticalBledNames.Contains(c.BLedName));
                var verdic = new Dictionary<string, PointD>();
                verticalBleds.ForAll(r => { if (!verdic.ContainsKey(r.BLedName)) { verdic.Add(r.BLedName, r.bledLocation); } });
                var verticalBledPos = verdic.OrderBy(c => c.Value.Y).ToArray();
                // Vertical B-LEDs are also measured from the leftmost horizontal B-LED, not from
                // each other, and none is skipped; their Y ordering does not change the distances.
                var verticalBleddistance = verticalBledPos.ToDictionary(c => c.Key, c =>
                {
                    return bledFirstPos.Value.GetDistance(c.Value);
                });

                foreach (var first in bleddistance)
                {
                    if (first.Value > length - lengthTolerance && first.Value < length + lengthTolerance)
                    {
                        foreach (var second in verticalBleddistance)
                        {
                            if(second.Value > height - heightTolerance && second.Value< height + heightTolerance)
                            {
                                if (tb.Name == platform.Name)
                                {
                                    // The name joins the origin B-LED, the horizontal match, the
                                    // vertical match and the GetOnlineFileCalib(tb) suffix. For
                                    // example, origin B1, horizontal B3 and vertical B5 give
                                    // B1B3B5 followed by the suffix and ".csv".
                                    offSetFileName = folder +bledFirstPos.Key+ first.Key + second.Key + GetOnlineFileCalib(tb)+ ".csv";
                                }
                            }
                        }
                    }
                }
            }
            double[] offSetArray = null;
            // The default matrix is returned whenever ReadCSV reports failure, so a missing offset
            // file falls back to it rather than stopping alignment.
            Matrix offset = Matrix.CreateDefault();
            if (ReadCSV(offSetFileName, out offSetArray))
            {
                offset = new Matrix(offSetArray);
                Info(platform.Name, "Load inner matrix :{0}. success", offSetFileName);
                Info(platform.Name, "The inner matrix :{0}", offset);
            }
            else
                Info(platform.Name, "Load inner matrix :{0}. missed use default matrix", offSetFileName);

            return offset;
        }

        /// <summary>
        /// Builds one matrix per region, keyed by the region rectangle. A region whose fit fails or
        /// whose scale mode is Off maps to null instead of being dropped, so callers must check
        /// each value. ToDictionary throws if two keys share the same Region.
        /// </summary>
        public IDictionary<RectD, Matrix> CalculateAlignmetResult(ITableConfiguration platform, IDictionary<RegionMatrixTuple, IReadOnlyList<RuntimeMarkInfo>> regionMarks)
        {
            return regionMarks.ToDictionary(
                r => r.Key.Region,
                r =>
                {
                    // Only marks that are matched and carry a real-world position take part, and
                    // at least two are required for any fit.
                    var markPositions = r.Value.Where(m =>
                    {
                        return m.Matched && m.RealWorldPosition != null;
                    }).ToList() ;
                    if (markPositions.Count < 2)
                    {
                        Error(platform.Name, "region:{0} matched marks count:{1},marks:{2} error.", r.Key, markPositions.Count, r.Value.Aggregate(string.Empty, (s1, ms) => s1 + ms + ";").TrimEnd(';'));
                        return null;
                    }
                    else
                    {
                        if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType == Entities.ZennenexJob.JobType.Plan)
                        {
                            // The spacing is the distance between the ideal positions of the first
                            // and last usable marks; for example, (0,0) and (300,0) give 300 for
                            // the offset-file lookup.
                            var frist = markPositions.First().IdealWorldPosition;
                            var last = markPositions.Last().IdealWorldPosition;
                            var lenthVector = frist - last;
                            var indOffMx = GetInnerOffsetMatrix(platform, lenthVector.Length);
                            var inMx = CalculateInnerAlignmentResult(platform.Name, r.Key.Matrix, markPositions, false);
                            return indOffMx * inMx;
                        }
                        else
                        {
                            // Scale mode Off yields null, and any mode not listed falls back to
                            // the linear fit.
                            switch (JobProviderService.Instance.CurrentJob.RegistrationScaleMode)
                            {
                                case Entities.ZennenexJob.ScaleMode.Similarity:
                                    return CalculateSimilarityScaleResult(platform.Name, markPositions, false);
                                case Entities.ZennenexJob.ScaleMode.NonLinear:
                                    return CalculateNonLinearScaleResult(markPositions, false);
                                case Entities.ZennenexJob.ScaleMode.Linear:
                                    return CalculateLinearScaleResult(markPositions, false);
                                case Entities.ZennenexJob.ScaleMode.Off:
                                    return null;
                                default:
                                    return CalculateLinearScaleResult(markPositions, false);
                            }
                        }
                    }
                });
        }
        /// <summary>
        /// 定位点计算比例
        /// </summary>
        public IDictionary<(RectD, RectD), (Matrix,IEnumerable<RuntimeMarkInfo>)> CalculateAlignmetResultWithPart(ITableConfiguration platform, IDictionary<RegionMatrixTuple, IReadOnlyList<RuntimeMarkInfo>> regionMarks)
        {
            // Keys pair the region rectangle with a partition rectangle, and each value keeps the
            // marks that produced the matrix.
            IDictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)> dic = new Dictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)>();
            foreach (var tuppleMark in regionMarks)
            {
                // Partitions come from the current laser side of the TableManager table that has
                // the same name as platform, and each region gets one entry per partition.
                foreach (var part in JobProviderService.Instance.Partitions[Zennenex.Product.Configuration.TableManager.Instance.Tables.Where(tab => tab.Name == platform.Name).FirstOrDefault().CurrentLayserSide])
                {
                    List<RuntimeMarkInfo> markPositions = null;

                    // For scale jobs, marks are filtered per partition: SplitAreaNum is one-based
                    // while part.Item1 is zero-based, so partition 0 takes marks with SplitAreaNum
                    // 1. Other job types reuse every matched mark for each partition, and
                    // RealWorldPosition is not checked here.
                    if (JobProviderService.Instance.CurrentJob.JobType == Entities.ZennenexJob.JobType.Scale)
                        markPositions = tuppleMark.Value.Where(mark => mark.MarkInfo.SplitAreaNum == (part.Item1 + 1) && mark.Matched).ToList();
                    
                    else
                        markPositions = tuppleMark.Value.Where(mark => mark.Matched).ToList();
                    
                    // One region or partition with fewer than two matched marks makes the whole
                    // method return null, discarding entries already built.
                    if (markPositions.Count < 2)
                    {
                        Error(platform.Name, "region:{0} matched marks count:{1},marks:{2} error.", tuppleMark.Key, markPositions.Count, tuppleMark.Value.Aggregate(string.Empty, (s1, ms) => s1 + ms + ";").TrimEnd(';'));
                        return null;
                    }

                    if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType == Entities.ZennenexJob.JobType.Plan)
                    {
                        Matrix innerMx = new Matrix();
                        var frist = markPositions.First().IdealWorldPosition;
                        var last = markPositions.Last().IdealWorldPosition;
                        var lenthVector = frist - last;
                        // With exactly three marks, the distance from mark 0 to mark 1 is matched
                        // against the B-LED length and the distance to mark 2 against the height.
                        // For example, ideal points (0,0), (300,0) and (0,200) give 300 and 200.
                        if (markPositions.Count()==3)
                        {
                            //使用3个点时以第一个点为原点取2个点
                            var a = markPositions[0].IdealWorldPosition;
                            var b = markPositions[1].IdealWorldPosition;
                            var c = markPositions[2].IdealWorldPosition;
                            var toSecond = (b-a);
                            var toThird= (c-a);
                            var innerOffsetMatrix = GetInnerOffsetMatrix3Points(platform, toSecond.Length, toThird.Length);
                            var inMx = CalculateInnerAlignmentResult(platform.Name, tuppleMark.Key.Matrix, markPositions, false);
                            innerMx = innerOffsetMatrix * inMx;

                        }
                        else
                        {
                            var indOffMx = GetInnerOffsetMatrix(platform, lenthVector.Length);
                            var inMx = CalculateInnerAlignmentResult(platform.Name, tuppleMark.Key.Matrix, markPositions, false);
                            innerMx = indOffMx * inMx;
                        }
                        // The filtered mark list is stored beside the matrix, so callers see
                        // exactly the marks the fit used.
                        dic.Add((tuppleMark.Key.Region, part.Item2), (innerMx, markPositions));
                    }
                    else
                    {
                        Matrix innerMx = new Matrix();

                        // There is no Off case here, so Off falls through to default and gets a
                        // linear fit rather than null.
                        switch (JobProviderService.Instance.CurrentJob.RegistrationScaleMode)
                        {
                            case Entities.ZennenexJob.ScaleMode.NonLinear:
                                innerMx = CalculateNonLinearScaleResult(markPositions,false);
                                break;
                            case Entities.ZennenexJob.ScaleMode.Linear:
                                innerMx = CalculateLinearScaleResult(markPositions,false);
                                break;
                            case Entities.ZennenexJob.ScaleMode.Similarity:
                                innerMx = CalculateSimilarityScaleResult(platform.Name, markPositions, false);
                                break;
                            default:
                                innerMx = CalculateLinearScaleResult(markPositions,false);
                                break;
                        }
                        dic.Add((tuppleMark.Key.Region, part.Item2), (innerMx, markPositions));
                    }
                }
            }
            return dic;
        }

  
        /// <summary>
        /// Used when alignment is skipped. Each default matrix's region is moved by the locator
        /// location and the matrix is offset by the same vector. Every entry sits under the first
        /// partition of the table's current laser side and carries no marks.
        /// </summary>
        public IDictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)> RegionAlignmentWorkingWithoutAlignmentWithPart(ITableConfiguration platform, out IDictionary<RectD, List<RuntimeMarkInfo>> regionMarks)
        {
            IDictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)> dic = new Dictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)>();
            var matrices = ZennenexContext.GetDefaultMatrices(platform.Name);
            var locatorLocation = platform.LocatorLocation.ToVector();

            Info(platform.Name, Resources.RX.GetString("ZENNENEX_SERVICE_ALIGNMENT_NO_ALIGNMENT_TIPS"));
            // Progress is reported as complete before the matrices are built, since no measurement
            // step follows.
            ProcessStatus(100, platform, PrintProecess.FlowProcess_2D);
            // regionMarks is always null on return, because no marks are measured on this path.
            regionMarks = null;
            var part = JobProviderService.Instance.Partitions[platform.CurrentLayserSide].First().Item2;
            foreach (var matrix in matrices)
            {
                // For example, a region at (10,20) with the locator at (100,50) moves to (110,70)
                // and keeps its size.
                RectD rect = new RectD(matrix.Key.Location + locatorLocation, matrix.Key.Size);
                dic.Add((rect, part), (matrix.Value.Offset(locatorLocation), null));
            }
            return dic;
        }

        /// <summary>
        /// Point-list form of the per-region fit. camPos is fitted onto regionPos in the scale-mode
        /// branch, while idealPos and regionPos feed CalculateInnerAlignmentResult2 on the inner
        /// path.
        /// </summary>
        public Matrix CalculateAlignmentFromPoints(ITableConfiguration table, Matrix defaultMatrix, IList<PointD> camPos, IList<PointD> idealPos, IList<PointD> regionPos)
        {
            if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType == Entities.ZennenexJob.JobType.Plan)
            {
                // The inner path reads regionPos[0] and [1] up front, so it needs at least two
                // points. Its spacing is the first-to-second distance, which differs from the
                // first-to-last spacing of the mark-based methods once there are four or more
                // points.
                var firstPos = regionPos[0];
                var secondPos = regionPos[1];
                var spacing = (firstPos - secondPos);

                // Exactly three points use the two-distance lookup: point 0 is the origin, and the
                // distances to points 1 and 2 are matched as length and height.
                if (regionPos.Count()==3)
                {
                    //使用3个点时以第一个点为原点取2个点
                    var a = regionPos[0];
                    var b = regionPos[1];
                    var c = regionPos[2];
                    var toSecond = (b - a);
                    var toThird = (c - a);
                    var innerOffsetMatrix = GetInnerOffsetMatrix3Points(table, toSecond.Length, toThird.Length);
                    var inMx = CalculateInnerAlignmentResult2(defaultMatrix, idealPos, regionPos, false);
                    return innerOffsetMatrix * inMx;

                }
                else
                {
                    var indOffMx = GetInnerOffsetMatrix(table, spacing.Length);
                    var inMx = CalculateInnerAlignmentResult2(defaultMatrix, idealPos, regionPos, false);
                    return indOffMx * inMx;
                }
            }
            else
            {
                switch (JobProviderService.Instance.CurrentJob.RegistrationScaleMode)
                {
                    case Entities.ZennenexJob.ScaleMode.NonLinear:
                        // A projective fit needs four point pairs and an affine fit needs three.
                        // Below that, alarm 7302 is raised with the count, the mode description
                        // and the required minimum, and null is returned.
                        if (camPos.Count < 4 || regionPos.Count < 4)
                        {
                            var ss = Resources.RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", camPos.Count, Entities.ZennenexJob.ScaleMode.NonLinear.GetDescription(), 4);
                            RaiseAlarm(7302, ss, Zennenex.Product.Alarm.AlarmLevel.Medium, AlarmRelease.Alarm);
                            return null;
                        }
                        return camPos.ProjectionTransform(regionPos);
                    case Entities.ZennenexJob.ScaleMode.Linear:
                        if (camPos.Count < 3 || regionPos.Count < 3)
                        {
                            var ss = Resources.RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", camPos.Count, Entities.ZennenexJob.ScaleMode.Linear.GetDescription(), 3);
                            RaiseAlarm(7302, ss, Zennenex.Product.Alarm.AlarmLevel.Medium, AlarmRelease.Alarm);
                            return null;
                        }
                        return camPos.AffineTransform(regionPos);
                    case Entities.ZennenexJob.ScaleMode.Off:
                        return null;
                    default:
                        // Modes not listed, including Similarity, get the affine fit with the same
                        // three-point minimum. The alarm text still names the actual mode.
                        if (camPos.Count < 3 || regionPos.Count < 3)
                        {
                            var ss = Resources.RX.GetString("ZENNENEX_SERVICE_CALC_ALIGNEMTN_RESULT_FAILED", camPos.Count, JobProviderService.Instance.CurrentJob.RegistrationScaleMode.GetDescription(), 3);
                            RaiseAlarm(7302, ss, Zennenex.Product.Alarm.AlarmLevel.Medium, AlarmRelease.Alarm);
                            return null;
                        }
                        return camPos.AffineTransform(regionPos);
                }
            }
        }
    }
}

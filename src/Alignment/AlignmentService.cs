/*
 * Turns per-region alignment results into exposure matrices and checks them. It derives JE and PE
 * errors from matched marks, shifts each region's matrix by the table offset and optional exposure
 * compensation, and rescales matrices from calibration, measured board size or fixed factors. If
 * no alignment is done, it supplies default matrices. Regions are keyed by (RectD, RectD) pairs,
 * and AlignmentResult objects are changed in place inside Parallel.ForEach. The shared state is
 * the current job's RegistrationScaleMode: the ApplyScaleSettings methods may set and save it, and
 * GetExposSystemScale and OnlineAutoMeasureFixScale branch on it, so call order changes the
 * scaling they apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zennenex.CalibrationLib.AlignmentToExposureCalibration;
using Zennenex.Cam.Common;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Database;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Plugin.Common.Config;
using Zennenex.Plugin.Common.Extensions;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;

using Zennenex.Services.ExposureJob;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Job;
using Zennenex.Services.Resources;

namespace Zennenex.Services.Alignment
{
    /// <summary>
    /// 对准服务
    /// </summary>
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// 移动模式下的平台
        /// </summary>
        private ITableConfiguration Fly_Table;
        private Dictionary<int, RuntimeMarkInfo> Fly_LeftMark;
        private Dictionary<int, RuntimeMarkInfo> Fly_RightMark;
        private object _bledSupLock = new object();
        /// <summary>
        /// Private constructor passing the localized service name to ServiceBase; callers reach the
        /// object through Instance.
        /// </summary>
        private AlignmentService() : base(RX.GetString("ZENNENEX_SERVICE_ALIGNMENTSERVICE")) { }

        public static AlignmentService Instance => _instance;

        /// <summary>
        /// 交互推测无效区域的JE值，和对比度异常值
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="alignmentResult"></param>
        /// <param name="needDebugInfo"></param>
        public void CalculateJEPE(ITableConfiguration platform, AlignmentResult alignmentResult, bool needDebugInfo = false)
        {
            // A null Marks or Matrix means the region was not recognised, so no JE or PE values
            // are set and any earlier ones stay.
            if (alignmentResult.Marks == null || alignmentResult.Matrix == null)
                return;//说明这个区域没有识别到DueTo#2134

            var validMarks = alignmentResult.Marks.Where(x => x.Matched).ToList();
            if (validMarks.Count < 1)
                return;

            // The default matrix is kept for non-split jobs and for split jobs with more than
            // three matched marks.
            Matrix innerOffsetMatrix = Matrix.CreateDefault();

            // For a split job with one or two matched marks, the distance between the ideal
            // positions of the first and last such marks sizes the inner offset. With a single
            // mark, first and last are the same mark, so the length passed is 0.
            if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType == JobType.Split && validMarks.Count() < 3)
            {
                var innerMarks1 = alignmentResult.Marks.Where(m => m.Matched && m.RealWorldPosition != null).ToList();
                var firstInnerMark1 = innerMarks1.First();
                var lastInnerMark1 = innerMarks1.Last();
                var w1 = firstInnerMark1.IdealWorldPosition - lastInnerMark1.IdealWorldPosition;

                innerOffsetMatrix = GetInnerOffsetMatrix(platform, w1.Length);
            }
            // With exactly three matched marks, the inner offset uses two distances, both measured
            // from the first mark: to the second mark and to the third.
            if (JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.JobType == JobType.Split && validMarks.Count() == 3)
            {
                var innerMarks2 = alignmentResult.Marks.Where(m => m.Matched && m.RealWorldPosition != null).ToList();
                var firstInnerMark2 = innerMarks2[0];
                var secondInnerMark2 = innerMarks2[1];
                var thirdInnerMark2 = innerMarks2[2];
                var w2 = secondInnerMark2.IdealWorldPosition - firstInnerMark2.IdealWorldPosition;
                var w3 = thirdInnerMark2.IdealWorldPosition - firstInnerMark2.IdealWorldPosition;
                innerOffsetMatrix = GetInnerOffsetMatrix3Points(platform, w2.Length, w3.Length);
            }
            // Each matched mark gets one JE error, computed from its own data, the region matrix
            // and the inner offset.
            alignmentResult.JEError = validMarks.Where(m => m.Matched).ToDictionary
                (mark => mark,
                    mark => new ZennenexJEError(mark, alignmentResult.Matrix, innerOffsetMatrix));
            if (needDebugInfo)
            {
                // The debug line lists every mark centre to three decimals with its JE value to
                // four, for example "[12.345,6.789]->0.0012;".
                Dump(platform.Name, "JE:{0}", alignmentResult.JEError.Aggregate("",
                    (s, j) =>
                        s +
                        $"[{j.Key.MarkInfo.CenterX:F3},{j.Key.MarkInfo.CenterY:F3}]->{j.Value:F4};"));
            }

            var marks = alignmentResult.JEError.Keys.ToArray();
            // PE errors need at least two marks. With fewer, PEError is not reassigned.
            if (marks.Length >= 2)
            {
                var sb = new StringBuilder();
                alignmentResult.PEError = new Dictionary<RuntimeMarkInfo, IDictionary<RuntimeMarkInfo, ZennenexPEError>>();
                // Each unordered pair is visited once, keyed under its earlier mark. For three
                // marks m0, m1, m2 the result is PEError[m0] = {m1, m2} and PEError[m1] = {m2}.
                // The last mark has no outer entry, so look a pair up from its earlier member.
                for (var i = 0; i < marks.Length - 1; ++i)
                {
                    var mk1 = marks[i];
                    var mk2s = new Dictionary<RuntimeMarkInfo, ZennenexPEError>();
                    for (var j = i + 1; j < marks.Length; ++j)
                    {
                        var mk2 = marks[j];
                        var perror = new ZennenexPEError(mk1, mk2, alignmentResult.Matrix, innerOffsetMatrix);
                        mk2s[mk2] = perror;
                        if (needDebugInfo)
                        {
                            Info(platform.Name, "PE:[{0:F3},{1:F3}<<==>>[{2:F3},{3:F3}]:{4:F5}",
                                  mk1.MarkInfo.CenterX, mk1.MarkInfo.CenterY, mk2.MarkInfo.CenterX, mk2.MarkInfo.CenterY, perror);
                        }
                    }
                    alignmentResult.PEError[mk1] = mk2s;
                }
            }
        }
        /// <summary>
        /// 自动对准完成准备补偿时才调用此方法
        /// </summary>
        /// <param name="jobProviderService"></param>
        /// <param name="platform"></param>
        /// <param name="geomsRect"></param>
        /// <param name="alignmentResult"></param>
        private void ScaleCompensate(JobProviderService jobProviderService,
            ITableConfiguration platform, RectD geomsRect,
            IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {
            if (alignmentResult == null)
            {
                // A null result dictionary is treated as an error rather than as "nothing to
                // compensate".
                throw new AlignmentServiceException(1u,
                    $"transform result is null in {nameof(ScaleCompensate)}");
            }
            // The table offsets are divided by 1000 before use, so OffsetX = 500 becomes 0.5 in
            // matrix units.
            var offsetX = platform.OffsetX / 1000;
            var offsetY = platform.OffsetY / 1000;
            Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_INFO", offsetX, offsetY));
            var scaleX = platform.ScaleX;
            var scaleY = platform.ScaleY;
            Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_SCALE_INFO", scaleX, scaleY));
            // The scale is built about the centre of geomsRect, so that centre keeps its position
            // under this factor.
            var appendScale = Matrix.CreateDefault().Scale(scaleX, scaleY, geomsRect.Center.X, geomsRect.Center.Y);
            // The filtered entries are copied to a list before the parallel loop. Each iteration
            // writes only its own result, and entries with no value or no matrix are skipped.
            Parallel.ForEach((alignmentResult.Where(ar => ar.Value != null && ar.Value.Matrix != null)).ToList(),
                ar =>
                {
                    var result = ar.Value;
                    // Each region's matrix is first offset and then multiplied by the shared scale
                    // matrix; changing the operand order changes the outcome.
                    result.Matrix = result.Matrix.Offset(offsetX, offsetY) * appendScale;
                });
        }

        /// <summary>
        /// 计算X,Y方向的涨缩，缩小或者膨胀。以整个铜箔板为基准。
        /// 然后根据坐标系进行调整，保存到当前坐标系的Region字典中。
        /// 然后获取到单个坐标系的Regions进行Transform
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="geomsRect"></param>
        /// <param name="alignmentResult"></param>
        public void ApplyScaleSettings(ITableConfiguration platform, RectD geomsRect, IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {
            //获取卡匣数据
            var job = JobProviderService.Instance.CurrentJob;
            if (alignmentResult == null)
            {
                throw new AlignmentServiceException(1u,
                    $"transform result is null in {nameof(ApplyScaleSettings)}");
            }
            // In Full run mode, an aligned non-split job is switched to SCALE2STANDART_SAEPARATION
            // and saved to the job database. Later calls to GetExposSystemScale and
            // OnlineAutoMeasureFixScale read this mode.
            if (JobProviderService.Instance.NeedAlignment && job.JobType != JobType.Split && SystemConfiguration.Instance.RunMode == Entities.ZennenexExposure.RunMode.Full)
            {
                job.RegistrationScaleMode = ScaleMode.SCALE2STANDART_SAEPARATION;
                DBHelper.JobSystem.Update<EntityJob>(job);
            }
            // Split jobs are not touched here. geomsRect is not used by this method.
            if (JobProviderService.Instance.NeedAlignment && job.JobType != JobType.Split)
            {
                Parallel.ForEach((alignmentResult.Where(ar => ar.Value != null && ar.Value.Matrix != null)).ToList(),
                    ar => Fill(ar.Value));
            }



            // Local worker for one region. It captures platform, and its log lines come out in
            // whatever order the parallel loop runs.
            void Fill(AlignmentResult result)
            {
                //设置偏移值 曝光偏移值使用绝对坐标 偏移方向以水平垂直旋转后为前提
                var offsetX = platform.OffsetX / 1000;
                var offsetY = platform.OffsetY / 1000;
                // The table offset, divided by 1000, is applied before the optional exposure
                // compensation.
                result.Matrix = result.Matrix.Offset(offsetX, offsetY);
                Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_INFO", offsetX, offsetY));

                {
                    //曝光补偿偏移
                    if (platform.IsEnableCompensateExpose)
                    {
                        // Exposure compensation is a second translation on top of the table
                        // offset, using the same divide-by-1000 conversion.
                        var offsetXValue = platform.CompensateExposeX / 1000;
                        var offsetYValue = platform.CompensateExposeY / 1000;
                        result.Matrix = result.Matrix.Offset(offsetXValue, offsetYValue);
                        Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_INFO", offsetXValue, offsetYValue));
                    }
                }
            }
        }
        /// <summary>
        /// 补偿之后的被覆盖，拆分后两个区域这里会出错
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="geomsRect"></param>
        /// <param name="alignmentResult">这里需要偏移到对位坐标点失效</param>
        public void ApplyScaleSettingsWithPart(ITableConfiguration platform, RectD geomsRect,
            IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {

            //获取卡匣数据
            var job = JobProviderService.Instance.CurrentJob;
            if (alignmentResult == null)
            {
                throw new AlignmentServiceException(1u,
                    $"transform result is null in {nameof(ApplyScaleSettingsWithPart)}");
            }
            // Unlike ApplyScaleSettings, this path does not exclude split jobs. Every aligned job
            // has its regions offset, and in Full mode its scale mode is set and saved.
            if (JobProviderService.Instance.NeedAlignment)
            {
                if (SystemConfiguration.Instance.RunMode == Entities.ZennenexExposure.RunMode.Full)
                {
                    job.RegistrationScaleMode = ScaleMode.SCALE2STANDART_SAEPARATION;
                    DBHelper.JobSystem.Update<EntityJob>(job);
                }
                Parallel.ForEach((alignmentResult.Where(ar => ar.Value != null && ar.Value.Matrix != null)).ToList(),
                    ar => Fill(ar.Value));
            }



            // Same per-region steps as the Fill in ApplyScaleSettings: the table offset, then the
            // optional exposure compensation.
            void Fill(AlignmentResult result)
            {
                //设置偏移值 曝光偏移值使用绝对坐标 偏移方向以水平垂直旋转后为前提
                var offsetX = platform.OffsetX / 1000;
                var offsetY = platform.OffsetY / 1000;
                result.Matrix = result.Matrix.Offset(offsetX, offsetY);
                Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_INFO", offsetX, offsetY));

                {
                    //曝光补偿偏移
                    if (platform.IsEnableCompensateExpose)
                    {
                        var offsetXValue = platform.CompensateExposeX / 1000;
                        var offsetYValue = platform.CompensateExposeY / 1000;
                        result.Matrix = result.Matrix.Offset(offsetXValue, offsetYValue);
                        Info(platform.Name, RX.GetString("ZENNENEX_EXPOSURE_SERVICE_ALIGNEMNT_COPENSATE_INFO", offsetXValue, offsetYValue));
                    }
                }
            }
        }
        /// <summary>
        /// 矩阵获取
        /// </summary>
        /// <param name="platformName"></param>
        /// <param name="sourceMatrix"></param>
        /// <param name="sourceRect"></param>
        /// <returns></returns>
        public Matrix GetExposSystemScale(string platformName, Matrix sourceMatrix, RectD sourceRect)
        {
            var job = JobProviderService.Instance.CurrentJob;
            // The table is looked up by name. Its left and right alignment coordinate names select
            // the alignment-to-exposure calibration results.
            var platform = TableManager.Instance.Tables.FirstOrDefault(t => t.Name == platformName);
            var leftCal = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == platform.CoordAlgnmentLeft.Name);
            var rightCal = CalibrationResultHelper.GetResult<AlignmentToExposureCalibrationResult>(p => p.CoordName == platform.CoordAlgnmentRight.Name);
            double ScaleY, ScaleX;
            // Uses the average scale when both calibrations exist, either one alone otherwise, and
            // 1 when neither exists. For example, left ScaleX 1.0002 and right ScaleX 0.9998 give
            // ScaleX 1.0000.
            if (leftCal != null && rightCal != null)
            {
                ScaleY = (leftCal.Matrix.ScaleY + rightCal.Matrix.ScaleY) / 2;
                ScaleX = (leftCal.Matrix.ScaleX + rightCal.Matrix.ScaleX) / 2;
            }
            else if (rightCal != null)
            {
                ScaleY = rightCal.Matrix.ScaleY;
                ScaleX = rightCal.Matrix.ScaleX;
            }
            else if (leftCal != null)
            {
                ScaleY = leftCal.Matrix.ScaleY;
                ScaleX = leftCal.Matrix.ScaleX;
            }
            else
            {
                ScaleY = 1;
                ScaleX = 1;
            }
            var scaleM = sourceMatrix;
            // Only the two listed modes rescale. For any other mode the source matrix is returned
            // as it came in.
            switch (job.RegistrationScaleMode)
            {
                case ScaleMode.SCALE2STANDART_SAEPARATION://图形涨缩到标准铜箔分版
                case ScaleMode.SCALE2AGING_ERROR:
                    // The scale is taken about the centre of the rectangle.
                    double centerX = sourceRect.BottomLeft.X + sourceRect.Width / 2;
                    double centerY = sourceRect.BottomLeft.Y + sourceRect.Height / 2;
                    // The calibration scale is appended after sourceMatrix, about the centre
                    // computed from BottomLeft plus half the width and height.
                    scaleM = sourceMatrix * Matrix.CreateDefault().Scale(ScaleX, ScaleY, centerX, centerY);
                    break;

            }


            Info(platformName, "设置曝光涨缩补偿-SourceMatrix:{0},SourceRect:{1};ScaleX:{2:F7},ScaleY:{3:F7},After applying scale:{4}",
              sourceMatrix, sourceRect, ScaleX, ScaleY, scaleM);

            return scaleM;
        }
        /// <summary>
        /// 线上自动测量之后固定涨缩值
        /// </summary>
        public void OnlineAutoMeasureFixScale(ITableConfiguration platform, RectD geomsRect,
          IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {

            //获取卡匣数据
            var reg = JobProviderService.Instance.CurrentJob;
            // As in the other entry points, a null result dictionary raises an
            // AlignmentServiceException.
            if (alignmentResult == null)
            {
                throw new AlignmentServiceException(1u,
                    $"transform result is null in {nameof(OnlineAutoMeasureFixScale)}");
            }

            Parallel.ForEach((alignmentResult.Where(ar => ar.Value != null && ar.Value.Matrix != null)).ToList(),
                ar => OnlineMeasureFix(ar.Value));

            // Rescales one region according to the job's RegistrationScaleMode. This mode may have
            // been set by ApplyScaleSettings or ApplyScaleSettingsWithPart.
            void OnlineMeasureFix(AlignmentResult result)
            {
                //在线自动测量缩放回标准整板铜箔大小
                switch (reg.RegistrationScaleMode)
                {
                    case ScaleMode.SCALE2STANDART_SAEPARATION:
                        {
                            //(D) 图形涨缩到标准铜箔分版  曝光

                            var fw = Math.Max(geomsRect.Width, geomsRect.Height);
                            var fh = Math.Min(geomsRect.Width, geomsRect.Height);

                            var kw = Math.Max(reg.PreMeasuredWidth, reg.PreMeasuredHeight);
                            var kh = Math.Min(reg.PreMeasuredWidth, reg.PreMeasuredHeight);
                            result.Matrix = result.Matrix.Scale(kw / fw, kh / fh, geomsRect.CenterX, geomsRect.CenterY);
                            // GetFixedScale's return value is not stored, so this call only writes
                            // its log line. The region keeps the measured scaling.
                            GetFixedScale(platform.Name, result.Matrix, geomsRect, reg.Width, reg.Height);
                        }

                        break;
                    case ScaleMode.SCALE2AGING_ERROR:
                        {
                            //(E) 图形涨缩到老化  曝光
                            var fw = Math.Max(geomsRect.Width, geomsRect.Height);
                            var fh = Math.Min(geomsRect.Width, geomsRect.Height);
                            // Here the ratio is geometry over the job's real size, for example 600
                            // / 599.4 ≈ 1.001, and scaling is again about the geometry centre.
                            result.Matrix = result.Matrix.Scale(fw / reg.ReallyWidth, fh / reg.ReallyHeight, geomsRect.CenterX, geomsRect.CenterY);
                            GetFixedScale(platform.Name, result.Matrix, geomsRect, reg.Width, reg.Height);
                        }

                        break;
                    case ScaleMode.FIX_EXPOSURE:
                        {
                            //(B) 固定涨缩补偿曝光
                            result.Matrix = GetFixedScale(platform.Name, result.Matrix, geomsRect, reg.Width, reg.Height);

                            break;
                        }
                    default:
                        {
                            //(A) 对位结果保存，曝光自动放缩尺寸(当做老化错位比例涨缩)
                            result.Matrix = GetFixedScale(platform.Name, result.Matrix, geomsRect, reg.Width, reg.Height);
                            break;

                        }
                }

            }
        }
        /// <summary>
        /// 将源矩阵以源矩形的中心为基准，X,Y方向涨缩到目标的大小。
        /// 无源矩阵以旋转缩放和镜像，仅应用X,Y方向的涨缩。
        /// </summary>
        /// <param name="platformName"></param>
        /// <param name="sourceMatrix"></param>
        /// <param name="sourceRect"></param>
        /// <param name="scaleX"></param>
        /// <param name="scaleY"></param>
        /// <returns></returns>
        public Matrix GetFixedScale(string platformName, Matrix sourceMatrix, RectD sourceRect,
              double scaleX, double scaleY)
        {
            var destMatrix = Matrix.CreateDefault();
            // The vectors (Storage[0], Storage[3]) and (Storage[1], Storage[4]) are written back
            // below as (M11, M21) and (M12, M22).
            var x = new VectorD(sourceMatrix.Storage[0], sourceMatrix.Storage[3]);
            var y = new VectorD(sourceMatrix.Storage[1], sourceMatrix.Storage[4]);
            // Normalising keeps only the direction of each vector, so the source's rotation and
            // mirroring survive and its own scale is dropped. For example, a 90° turn with scale
            // 1.002 gives x = (0, 1.002), which normalises to (0, 1). With scaleX 1.0005 this
            // yields M11 = 0 and M21 = 1.0005.
            x.Normalize();
            y.Normalize();
            destMatrix.M11 = x.X * scaleX;
            destMatrix.M21 = x.Y * scaleX;
            destMatrix.M12 = y.X * scaleY;
            destMatrix.M22 = y.Y * scaleY;
            // The source rectangle is mapped through sourceMatrix so that the centre of its image
            // can set the new matrix's translation.
            var sourceRectT = sourceMatrix.Transform(sourceRect);
            var offsetOrg = Matrix.CreateDefault().Offset(-sourceRect.Center.ToVector());
            // The new linear part is combined with a shift by minus the source rectangle's centre,
            // then a shift to the transformed rectangle's centre. Translation is therefore rebuilt
            // from the rectangle and not copied from sourceMatrix.
            destMatrix = (destMatrix * offsetOrg).Offset(sourceRectT.Center.ToVector());

            Info(platformName, "SourceMatrix:{0},SourceRect:{1};ScaleX:{2:F7},ScaleY:{3:F7},After applying scale:{4}",
             sourceMatrix, sourceRect, scaleX, scaleY, destMatrix);
            return destMatrix;
        }

        /// <summary>
        /// 缩放当前矩阵，缩放的比例为ScaleX,内部ScaleY，
        /// </summary>
        /// <param name="sourceMatrix"></param>
        /// <param name="sourceRect"></param>
        /// <returns></returns>
        public Matrix AddFixedScale(string platformName, Matrix sourceMatrix, RectD sourceRect,
          double scaleX, double scaleY, bool isInnerFixScale = false)
        {
            // The scale origin is the rectangle's centre when isInnerFixScale is true. Otherwise
            // it is the BottomLeft corner, and points farther from that corner move more.
            var x = isInnerFixScale ? sourceRect.BottomLeft.X + sourceRect.Width / 2 : sourceRect.BottomLeft.X;
            var y = isInnerFixScale ? sourceRect.BottomLeft.Y + sourceRect.Height / 2 : sourceRect.BottomLeft.Y;
            var destMatrix = sourceMatrix * Matrix.CreateDefault().Scale(scaleX, scaleY, x, y);
            // The log shows the source matrix's own ScaleX and ScaleY, not the factors that were
            // requested.
            Info(platformName, "SourceMatrix:{0},SourceRect:{1};ScaleX:{2:F7},ScaleY:{3:F7},After inner scale:{4}",
               sourceMatrix, sourceRect, sourceMatrix.ScaleX, sourceMatrix.ScaleY, destMatrix);
            return destMatrix;
        }
        /// <summary>
        /// 检查识别子制板是否有识别失败的
        /// </summary>
        /// <param name="table">平台</param>
        /// <param name="alignmentResult">检查子制板失败</param>
        /// <returns></returns>
        public bool CheckAgainAlignemntResult(ITableConfiguration table, IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {
            // Every entry's value is read, both for the log and for the filters, so every value in
            // the dictionary has to be non-null.
            var alignmentResultStr = alignmentResult.Aggregate(string.Empty,
                (s, m) => s + $"R:{m.Key},M:{m.Value.Matrix};");
            Info(table.Name, RX.GetString("ZENNENEX_SERVICE_ALIGNMENT_RESULT_COMPENSATED"), alignmentResultStr.TrimEnd(';'));
            var alignedRegions = alignmentResult.Where(ar => ar.Value.Matrix != null);

            //没有对准成功的Region
            if (alignedRegions == null || alignedRegions.Count() == 0)
            {
                return false;
            }

            else if (alignmentResult.Any(ar => ar.Value.Matrix == null))
            {
                //部分对准成功的Region
                if (!CustomMessageBox.AskQuestion("部分区域对位失败,是否继续执行曝光?执行曝光将会跳过部分区域."))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 不对位时使用默认矩阵并偏移到定位位置
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="regionMarks"></param>
        public IDictionary<RectD, Matrix> RegionAlignmentWorkingWithoutAlignment
            (ITableConfiguration platform,
            out IDictionary<RectD, IReadOnlyList<RuntimeMarkInfo>> regionMarks)
        {
            // Each region's default matrix is offset by the table's locator location. The result
            // is a new dictionary; the source dictionary is not changed.
            var defaultMatrices = ZennenexContext.GetDefaultMatrices(platform.Name);
            var locatorLocation = platform.LocatorLocation.ToVector();
            Info(platform.Name, RX.GetString("ZENNENEX_SERVICE_ALIGNMENT_NO_ALIGNMENT_TIPS"));
            // Progress is reported as 100 at once, because no mark recognition runs.
            ProcessStatus(100, platform, PrintProecess.Alignment);
            // regionMarks is null on this path, so callers must not iterate it.
            regionMarks = null;
            return defaultMatrices.ToDictionary(rm => rm.Key, m => m.Value.Offset(locatorLocation));
        }

    }
}

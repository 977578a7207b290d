/*
 * Validates a platform's job layers, alignment marks and DLP hardware before exposure, derives the
 * lens ratios pushed to the DLP controllers, and measures calibration errors between camera and
 * reference points. CheckAndPrepareLayerData and DlpCheck only read shared state from the
 * JobProviderService singleton, plugin queries, calibration results and exposure configuration.
 * Each failed check raises an alarm with its own alarm number and throws ExposureWorkflowException
 * with a numeric code. DlpCheck writes averaged ratios into the first DLP and every controller.
 * CaMaxABSPEError is a standalone calculation that returns six maximum errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Utity;
using Zennenex.Product;
using Zennenex.Services.Job;
namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// 打印流程
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// 检查工作层是否适合运行，此方法可能会触发 <see cref="Exceptions.ExposureWorkflowException"/>
        /// </summary>
        void CheckAndPrepareLayerData(ITableConfiguration platform, LayerSide side)
        {
            // Double-sided mode needs exactly two job layers, so a count of one or three fails
            // here with code 0.
            if (platform.WorkMode == WorkMode.DoubleSide && JobProviderService.Instance.Layers.Count() != 2)
            {/*双面曝光只支持带翻转机构的设备*/
                throw new Exceptions.ExposureWorkflowException(0, $"{platform.Name}不支持双面", null);
            }
            // A missing layer for the requested side raises alarm 7011, logs a warning and throws
            // code 0.
            if (JobProviderService.Instance.Layers[side] == null)
            {
                //这里可能没有 JobConfiguration ，还是使用字符串格式
                var errorMessage = Resources.RX.GetString("ZENNENEX_SERVICE_LAYERS_COUNT_MSG", side, 0, JobProviderService.Instance.CurrentJob.Name);
                RaiseAlarm(7011, errorMessage, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                Warn(platform.Name, errorMessage);
                throw new Exceptions.ExposureWorkflowException(0, $"{platform.Name}不存在{side}面", null);
            }
            // Geometry is looked up by the layer object itself; a layer without geometry fails
            // with alarm 7012 and code 2.
            if (JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[side]] == null)
            {
                var errorMessage = Zennenex.Services.Resources.RX.GetString("ZENNENEX_SERVICE_NO_GEOM_INFO_ERROR", JobProviderService.Instance.Layers[side].Name);
                RaiseAlarm(7012, errorMessage, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                throw new Exceptions.ExposureWorkflowException(2, errorMessage, null);
            }
            // Mark counts are checked only when the job needs alignment; otherwise the method
            // returns after the layer and geometry checks.
            if (JobProviderService.Instance.NeedAlignment)
            {
                // Vector jobs check only the Down side, and that side also needs the Up layer to
                // exist; an Up-side call passes this branch without any check.
                if (JobProviderService.Instance.CurrentJob.JobType == JobType.Vector)
                {
                    /*只有矢量作业才要检查*/
                    if (side == LayerSide.Down)
                    {
                        // A missing Up layer reuses alarm 7011 but throws code 1, unlike the code
                        // 0 used for a missing requested side.
                        if (JobProviderService.Instance.Layers[LayerSide.Up] == null)
                        {
                            //不带下面了
                            var errorMessage = Resources.RX.GetString("ZENNENEX_SERVICE_LAYERS_COUNT_MSG", LayerSide.Up, 0, JobProviderService.Instance.CurrentJob.Name);
                            RaiseAlarm(7011, errorMessage, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                            throw new Exceptions.ExposureWorkflowException(1, errorMessage, null);
                        }
                        else if (JobProviderService.Instance.Marks[platform][side].Count() < 2)
                        {
                            //下面至少要两个Mark点
                            var errorMessage = Resources.RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_ERROR", JobProviderService.Instance.Marks[platform][side].Count(), JobProviderService.Instance.CurrentJob.Name, EnumHelper.GetDescription(JobProviderService.Instance.CurrentJob.JobType), EnumHelper.GetDescription(JobProviderService.Instance.Layers[side].LayerSide));
                            RaiseAlarm(7013, errorMessage, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                            throw new Exceptions.ExposureWorkflowException(2, errorMessage, null);
                        }
                    }
                }
                else
                {
                    // Non-vector jobs need at least three marks in every partition of the side,
                    // and an empty partition list passes.
                    foreach (var partition in JobProviderService.Instance.Partitions[side])
                    {
                        //第三个点是辅助 Mark 点
                        var marks = JobProviderService.Instance.Marks[platform][side].Where(mark => mark.SplitAreaNum - 1 == partition.Item1);
                        if (marks.Count() < 3)
                        {
                            var errorMessage = Resources.RX.GetString("ZENNENEX_SERVICE_MARKS_COUNT_ERROR2", marks.Count(), JobProviderService.Instance.CurrentJob.Name, partition, EnumHelper.GetDescription(JobProviderService.Instance.CurrentJob.JobType), EnumHelper.GetDescription(JobProviderService.Instance.Layers[side].LayerSide));
                            RaiseAlarm(7013, errorMessage, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                            throw new Exceptions.ExposureWorkflowException(2, errorMessage, null);
                        }
                    }
                }
            }
        }
        void DlpCheck(ITableConfiguration platform)
        {
            // Only enabled DLP controller plugins count; none found raises alarm 7002, logs the
            // exception and throws code 104.
            var dlpControllers = Product.Plugin.PluginHelper.QueryPlugins<Plugin.Common.Plugins.DLP.IDlpController>(Product.Plugin.FilterAddonState.Enabled);
            if (!dlpControllers.Any())
            {
                var error = Resources.RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Plugin.Common.Plugins.DLP.IDlpController));
                RaiseAlarm(7002, error, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                var ex = new Exceptions.ExposureWorkflowException(104, error, null);
                Error(platform.Name, error, ex);
                throw ex;
            }
            // All DLPs from all controllers are flattened into one sequence; an empty result
            // raises alarm 7003 with code 105.
            var dlps = dlpControllers.SelectMany(c => c.Dlps);
            if (!dlps.Any())
            {
                var error = Resources.RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Plugin.Common.Plugins.DLP.IDlp));
                RaiseAlarm(7003, error, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                var ex = new Exceptions.ExposureWorkflowException(105, error, null);
                Error(platform.Name, error, ex);
                throw ex;
            }
            /*至少要有一个 DLP 带光纤的*/
            var enableDlp = false;
            // The scan stops at the first DLP that has a laser controller, because one such DLP is
            // enough to pass.
            foreach (var item in dlps)
            {
                if (item.LaserController != null)
                {
                    enableDlp = true;
                    break;
                }
            }
            // The query is evaluated only for the error message, and on that path every DLP lacks
            // a laser, so it lists all DLP names.
            var noLaserDlp = dlps.Where(d => d.LaserController == null);//没有激光的 DLP 
            if (!enableDlp)
            {
                // Names are joined with trailing commas that are then trimmed, so DLPs A and B
                // give "A,B".
                var dlpsName = noLaserDlp.Aggregate(string.Empty, (s, c) => s + c.Name + ",").TrimEnd(',');
                var error = Resources.RX.GetString("ZENNENEX_SERVICE_NO_VALID_LASER_IN_DLP", dlpsName);
                RaiseAlarm(7004, error, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                var ex = new Exceptions.ExposureWorkflowException(106, error, null);
                Error(platform.Name, error, ex);
                throw ex;
            }
            // Lens-ratio calibration results are kept only when their coordinate name matches the
            // platform's exposure coordinate system.
            var calibrationDLpLens = Product.Flow.CalibrationResultHelper.GetResults<CalibrationLib.DMDLensRatioCalibration.DMDLensRatioCalibrationResult>(r => r.CoordName == platform.CoordExpose.Name, true, false);
            if (!calibrationDLpLens.Any())
            {
                var error = Resources.RX.GetString("ZENNENEX_SERVICE_NO_VALID_DLP_LENS_CALIBRATION_RESULT", dlps.Aggregate(string.Empty, (s, d) => s + $"{d.Name}-{d.ID},").TrimEnd(','));
                RaiseAlarm(7005, error, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                Error(platform.Name, error);
                throw new Exceptions.ExposureWorkflowException(104, error, null);
            }
            Dump(platform.Name, $"平台名：{platform.Name}, 系统倍率系数:{platform.LensRatio.ToString("F7")}");
            // The logged compensated lens is each calibration ratio multiplied by the platform's
            // system lens ratio, the same product used in the map below.
            Dump(platform.Name, calibrationDLpLens.Aggregate(Resources.RX.GetString("ZENNENEX_DLP_CALIBRATION_RESULTS"), (s, c) => s + $"ID:{c.DlpID},lens={c.LensRatio:F5},compensated lens={c.LensRatio * platform.LensRatio:F5},angle={c.Angle:F5};").TrimEnd(';'));
            /*先检查是否能得到 DMDRadio*/
            Dictionary<Plugin.Common.Plugins.DLP.IDlp, double> map = dlps.ToDictionary(d => d, d =>
            {
                // A DLP with no calibration result for its ID maps to NaN, and if several results
                // share an ID the first one wins.
                var result = calibrationDLpLens.FirstOrDefault(r => r.DlpID == d.ID);
                if (result == null)
                    return double.NaN;
                return result.LensRatio * platform.LensRatio;
            });
            var invalidResult = map.Where(d => double.IsNaN(d.Value));
            // Any NaN entry stops the workflow with alarm 7006, and the message lists entries as
            // "ID:NaN".
            if (invalidResult.Any())
            {
                var error = Resources.RX.GetString("ZENNENEX_SERVICE_NO_VALID_DLP_LENS_CALIBRATION_RESULT", invalidResult.Aggregate(string.Empty, (s, d) => s + $"{d.Key.ID}:{d.Value};").TrimEnd(';'));
                RaiseAlarm(7006, error, Zennenex.Product.Alarm.AlarmLevel.Error, Zennenex.Product.Alarm.AlarmRelease.UserClose);
                Error(platform.Name, error);
                throw new Exceptions.ExposureWorkflowException(104, error, null);
            }
            // The average of the compensated ratios feeds both axes; for example, ratios 0.50 and
            // 0.52 average to 0.51.
            var average = map.Average(d => d.Value);
            // Only the first DLP gets the average as LensRatioY, and the earlier empty check
            // guarantees that this DLP is not null.
            var dlp = dlps.FirstOrDefault();
            dlp.LensRatioY = average;
            var dmdSizeY = dlp.GridSizeY;
            // GridSizeY is rounded to four decimals, and dmdY scales the average by the
            // rounded-to-raw ratio. For example, 0.01083 becomes 0.0108, and with an average of
            // 0.51, dmdY is about 0.51 × 0.99723 ≈ 0.50859.
            var roundedDmdSizeY = (int)Math.Round(dmdSizeY / 0.0001) * 0.0001;
            var dmdY = roundedDmdSizeY / dmdSizeY * average;
            // Every controller gets the same Y ratio; X is either the average or the configured
            // DmdRadio times the platform lens ratio, depending on EnableAverageDmdRadio.
            foreach (var c in dlpControllers)
            {
                if (Zennenex.Product.Configuration.ExposureConfiguration.Instance.EnableAverageDmdRadio)
                    c.LensRatioX = average;
                else
                    c.LensRatioX = Product.Configuration.ExposureConfiguration.Instance.DmdRadio * platform.LensRatio;
                c.LensRatioY = dmdY;
                Dump(platform.Name, Resources.RX.GetString("ZENNENEX_DLP_LENS_INFO2", c.LensRatioX, c.LensRatioY));
            }
        }
        /// <summary>
        /// camPos and resP are paired by index, so resP needs at least as many points as camPos; a
        /// null matrix returns null instead of a list.
        /// </summary>
        List<double> CaMaxABSPEError(List<Kernal._2D.PointD> camPos, List<Kernal._2D.PointD> resP, Kernal._2D.Matrix cam2WorldMatrix)
        {
            if (cam2WorldMatrix == null) return null;
            // With zero camera points the loop never runs, and all six values stay 0; with one,
            // only the single-point entries 3 to 5 are set.
            List<double> maxErrors = new List<double>() { 0d, 0d, 0d, 0d, 0d, 0d };
            for (int i = 0; i < camPos.Count; i++)
            {
                var camPoint = camPos[i];
                var refPoint = resP[i];
                // Each unordered pair (i, j) with j > i is visited once, comparing the reference
                // distance with the transformed-world and raw-camera distances.
                for (int j = i + 1; j < camPos.Count; j++)
                {
                    // The transform of camPoint does not depend on j, so it yields the same world
                    // point on every pass of the inner loop.
                    PointD worldPoint = cam2WorldMatrix.Transform(camPoint);
                    var otherCamPoint = camPos[j];
                    var otherRefPoint = resP[j];
                    PointD otherWorldPoint = cam2WorldMatrix.Transform(otherCamPoint);
                    var refDistance = refPoint.GetDistance(otherRefPoint);
                    var camDistance = camPoint.GetDistance(otherCamPoint);
                    var worldDistance = otherWorldPoint.GetDistance(worldPoint);
                    // Distance errors are absolute differences scaled by 1000, so a 0.0005 gap is
                    // recorded as 0.5.
                    var worldError = Math.Abs(worldDistance - refDistance) * 1000;
                    var camError = Math.Abs(camDistance - refDistance) * 1000;
                    // If two camera points coincide, camDistance is zero and this ratio becomes
                    // infinite or NaN.
                    var distanceRatio = Math.Abs(refDistance / camDistance);
                    // Slot 0 holds the largest world-distance error, slot 1 the largest
                    // camera-distance error and slot 2 the largest reference-to-camera distance
                    // ratio.
                    maxErrors[0] = Math.Max(worldError, maxErrors[0]);
                    maxErrors[1] = Math.Max(camError, maxErrors[1]);
                    maxErrors[2] = Math.Max(distanceRatio, maxErrors[2]);

                }
                // Per-point errors compare each transformed camera point with its own reference
                // point and fill slots 3 to 5.
                var transformed = cam2WorldMatrix.Transform(camPoint);
                var xError = Math.Abs(transformed.X - refPoint.X) * 1000;
                var yError = Math.Abs(transformed.Y - refPoint.Y) * 1000;
                // For example, transformed (1.0002, 2.0) against reference (1.0, 2.0003) gives x
                // 0.2, y 0.3 and a distance of about 0.36.
                var distanceError = Math.Abs(transformed.GetDistance(refPoint)) * 1000;
                maxErrors[3] = Math.Max(xError, maxErrors[3]);
                maxErrors[4] = Math.Max(yError, maxErrors[4]);
                maxErrors[5] = Math.Max(distanceError, maxErrors[5]);
            }
            return maxErrors;
        }
    }
}

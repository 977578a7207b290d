/*
 * Adjusts the scale part of each alignment result's matrix according to the current job's scale
 * mode. In measuring runs it instead adds each result's scale to a running sum kept in Cache until
 * a configured count is reached, then stores the average on the job. TransformScaleToItem chooses
 * its behaviour per ScaleMode and leaves the matrix unchanged while measuring.
 * TransformScaleToOnlineItem always measures and also publishes the average over MQTT. The two
 * methods keep separate Cache keys for their counts and sums, so progress in one does not affect
 * the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NewtonSoft = Newtonsoft.Json;
using Zennenex.Database;
using Zennenex.Entities;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Utity;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Services.Job;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.MsgQueue;

namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// 转换涨缩
        /// </summary>
        /// <param name="registration">配准比点位</param>
        /// <param name="platform"></param>
        /// <param name="model">转换模式</param>
        /// <param name="transformA">Dict[W2M]</param>
        /// <returns></returns>
        public IDictionary<(RectD, RectD), AlignmentResult> TransformScaleToItem(PointD registration, ITableConfiguration platform, ChangeSize model, IDictionary<(RectD, RectD), AlignmentResult> transformA)
        {
            // GeometricsMap is filled before the lookup below, which needs the platform's
            // rectangle. A null dictionary returns null, and a platform missing from the map also
            // returns null instead of the input.
            FillGeometricsMap();
            if (transformA == null) return transformA;
            if (!GeometricsMap.TryGetValue(platform, out var rect)) return null;
            var reg = JobProviderService.Instance.CurrentJob;
            // ToList takes a snapshot of the pairs so that List.ForEach can run over them. Each
            // entry is handled on its own, so one call with several regions advances a measurement
            // count several times.
            transformA.ToList().ForEach(ar =>
            {
                var transform = ar.Value;
                var matrix = transform.Matrix;
                switch (reg.RegistrationScaleMode)
                {
                    case ScaleMode.单次调整:
                    case ScaleMode.光源补偿:
                    case ScaleMode.补偿涨缩:
                        // Measuring happens only when the run mode is 测量涨缩 and the job uses 补偿涨缩.
                        // The other two modes, and 补偿涨缩 outside that run mode, take the else
                        // branch, which applies the job's stored RegistrationScaleX and
                        // RegistrationScaleY.
                        if (SystemConfiguration.Instance.RunMode == RunMode.测量涨缩 && reg.RegistrationScaleMode == ScaleMode.补偿涨缩)
                        {
                            double fixedmeasurecount = Cache.Get<double>("fixedmeasurecount", 0);
                            // A cached count already at or above ScaleMeasureNumber (for example 5
                            // left over when the setting is now 3) can never end a cycle, so the
                            // count and the sum are reset before use.
                            if (fixedmeasurecount >= SystemConfiguration.Instance.ScaleMeasureNumber)
                            {
                                Info(platform.Name, $"当前系统中的已测量次数有误为:{fixedmeasurecount},将初始化固定测量参数");
                                Cache.Set<double>("fixedmeasurecount", 0);
                                Cache.Set<PointD>("fixedmeasure", default);
                            }
                            var fixedmeasure = Cache.Get<PointD>("fixedmeasure", default);
                            // MessageBox.Show is modal, so the run waits here for the operator on
                            // every measured entry.
                            MessageBox.Show($"当前测量第:{fixedmeasurecount + 1}次。");
                            Info(platform.Name, $"当前测量第:{fixedmeasurecount + 1}次。");
                            if (fixedmeasurecount < SystemConfiguration.Instance.ScaleMeasureNumber)
                            {
                                // A count of zero starts a new cycle, so the sum is cleared even
                                // if an old value is cached. This entry's ScaleX and ScaleY are
                                // then folded into the sum, which the end of the cycle divides by
                                // the count.
                                if (fixedmeasurecount == 0.0) fixedmeasure = default;
                                fixedmeasure = fixedmeasure.Offset(matrix.ScaleX, matrix.ScaleY);
                                Cache.Set<PointD>("fixedmeasure", fixedmeasure);
                                Info(platform.Name, $"当前测量总涨缩值为:{fixedmeasure}。");
                                // The count is incremented inside the comparison. With
                                // ScaleMeasureNumber 3 and scales 1.0002, 1.0004 and 1.0000, the
                                // third call reaches 3 and the job gets the average 3.0006 / 3 =
                                // 1.0002.
                                if ((fixedmeasurecount += 1) == SystemConfiguration.Instance.ScaleMeasureNumber)
                                {
                                    reg.RegistrationScaleX = fixedmeasure.X / fixedmeasurecount;
                                    reg.RegistrationScaleY = fixedmeasure.Y / fixedmeasurecount;
                                    fixedmeasure = default;
                                    Cache.Set<PointD>("fixedmeasure", fixedmeasure);
                                    // The averaged scale is saved with the job and the run mode
                                    // returns to 曝光. Later calls then take the else branch and
                                    // apply the new values.
                                    DBHelper.JobSystem.Update(reg);
                                    SystemConfiguration.Instance.RunMode = RunMode.曝光;
                                    Cache.Set<double>("fixedmeasurecount", 0);
                                    fixedmeasurecount = 0;
                                    MessageBox.Show($"测量完成,当前涨缩值为:{reg.RegistrationScaleX},{reg.RegistrationScaleY}。");
                                    Info(platform.Name, $"测量完成,当前涨缩值为:{reg.RegistrationScaleX},{reg.RegistrationScaleY}。");
                                }
                                // Stores the advanced count, or zero after a finished cycle, so
                                // the following log line reports the number of the next
                                // measurement.
                                Cache.Set<double>("fixedmeasurecount", fixedmeasurecount);
                                Info(platform.Name, $"当前测量第:{fixedmeasurecount + 1}次。");
                            }
                            // In measuring runs the matrix passes through as it came, and the
                            // platform step is set to 取消曝光 for each measured entry.
                            platform.Step = "取消曝光";
                        }
                        else
                        {
                            // Admin jobs go through AddFixedScale with its final flag set, and
                            // other jobs through GetFixedScale. Both receive the platform
                            // rectangle and the job's stored scale.
                            if (JobProviderService.Instance.CurrentJob.JobType == JobType.Admin)
                            {
                                matrix = AddFixedScale(platform.Name, matrix, rect, reg.RegistrationScaleX, reg.RegistrationScaleY, true);
                            }
                            else
                            {
                                matrix = GetFixedScale(platform.Name, matrix, rect, reg.RegistrationScaleX, reg.RegistrationScaleY);
                            }
                        }
                        break;
                    case ScaleMode.光源全局涨缩参数:
                        // V-X; D-Y;
                        var vx = new VectorD(matrix.Storage[0], matrix.Storage[3]);
                        var vy = new VectorD(matrix.Storage[1], matrix.Storage[4]);
                        var vxl = vx.Length;
                        var vyl = vy.Length;
                        var xSegment = vxl;
                        var ySegment = vyl;
                        reg.GetScale(ref xSegment, ref ySegment);
                        Info(platform.Name, $"R:{ar.Key}M:{matrix},scale:({vxl:F7},{vyl:F7});xSegment:{xSegment},ySegment:{ySegment}");
                        matrix = GetFixedScale(platform.Name, matrix, rect, xSegment, ySegment);
                        break;
                    case ScaleMode.无:
                        // Without a scale mode, non-admin jobs pass through GetFixedScale with a
                        // scale of 1 on both axes, while admin jobs keep the matrix unchanged.
                        if (JobProviderService.Instance.CurrentJob.JobType != JobType.Admin)
                        {
                            matrix = GetFixedScale(platform.Name, matrix, rect, 1, 1);
                        }
                        break;
                    case ScaleMode.内外层半自动:
                        {
                            // Only the outer side is adjusted; on the inner side the matrix passes
                            // through unchanged.
                            if (platform.CurrentLayserSide == LayerSide.Out)
                            {
                                double theScaleX = 1, theScaleY = 1;
                                if (OnlineConfiguration.Instance.OnlineMode && JobProviderService.Instance.CurrentJob.JobType == JobType.Production)
                                {
                                    // In online production the scale comes from the context value
                                    // stored per platform, not from the A-side record.
                                    var scale = ZennenexContext.Get<(double, double)>(platform.Name, "UpouterAScale");
                                    theScaleX = scale.Item1;
                                    theScaleY = scale.Item2;
                                }
                                else
                                {
                                    // Otherwise the scale comes from the A-side record the inner
                                    // side's exposure stored for this platform.
                                    var lastA = ZennenexContext.GetAlignment<IDictionary<(RectD, RectD), AlignmentResult>>(platform.Name, "Last_alignmentResult_A");
                                    // With no A-side record the outer side has no scale to reuse,
                                    // so the whole call fails with an exception instead of
                                    // returning.
                                    if (lastA == null || !lastA.Any())
                                    {
                                        throw new Exception("无A面曝光记录!");
                                    }
                                    // Looks up the entry with the same region key in the record.
                                    var first = lastA.Where(tA => tA.Key.Equals(ar.Key)).FirstOrDefault();
                                    // The outer side reuses ScaleX and ScaleY from the matching
                                    // region's recorded A-side matrix, and GetFixedScale applies
                                    // them below.
                                    theScaleX = first.Value.Matrix.ScaleX;
                                    theScaleY = first.Value.Matrix.ScaleY;
                                }
                                matrix = GetFixedScale(platform.Name, matrix, rect, theScaleX, theScaleY);
                            }
                        }
                        break;
                    case ScaleMode.BLED全局涨缩参数:
                    // BLED全局涨缩参数 and any mode not listed above leave the matrix untouched.
                    default:
                        break;
                }
                // Assigns the possibly changed matrix to the entry's result. The method returns
                // the same dictionary it received.
                transform.Matrix = matrix;
            });
            return transformA;
        }
        /// <summary>
        /// 转换涨缩(线上版)
        /// </summary>
        /// <param name="registration">配准比点位</param>
        /// <param name="platform"></param>
        /// <param name="model">转换模式</param>
        /// <param name="transformA">Dict[W2M]</param>
        /// <returns></returns>
        public IDictionary<(RectD, RectD), AlignmentResult> TransformScaleToOnlineItem(PointD registration, ITableConfiguration platform, ChangeSize model, IDictionary<(RectD, RectD), AlignmentResult> transformA)
        {
            // Unlike TransformScaleToItem, this version checks neither ScaleMode nor run mode.
            // Every entry counts as a measurement, and its matrix is written back unchanged.
            if (transformA == null) return transformA;
            var rect = platform.Geometrics;
            var reg = JobProviderService.Instance.CurrentJob;
            transformA.ToList().ForEach(ar =>
            {
                string result = null;
                var transform = ar.Value;
                var matrix = transform.Matrix;
                {
                    double onlinefixedmeasurecount = Cache.Get<double>("onlinefixedmeasurecount", 0);
                    // A stale count at or above MeasureNum, such as one left after the setting was
                    // lowered, could never end a cycle, so the count and sum restart from zero.
                    if (onlinefixedmeasurecount >= OnlineConfiguration.Instance.MeasureNum)
                    {
                        Info(platform.Name, $"当前系统中的已测量次数有误为:{onlinefixedmeasurecount},将初始化固定测量参数");
                        Cache.Set<double>("onlinefixedmeasurecount", 0);
                        Cache.Set<PointD>("onlinefixedmeasure", default);
                    }
                    var onlinefixedmeasure = Cache.Get<PointD>("onlinefixedmeasure", default);
                    Info(platform.Name, $"当前测量第:{onlinefixedmeasurecount + 1}次。");
                    if (onlinefixedmeasurecount < OnlineConfiguration.Instance.MeasureNum)
                    {
                        if (onlinefixedmeasurecount == 0.0) onlinefixedmeasure = default;
                        onlinefixedmeasure = onlinefixedmeasure.Offset(matrix.ScaleX, matrix.ScaleY);
                        Cache.Set<PointD>("onlinefixedmeasure", onlinefixedmeasure);
                        Info(platform.Name, $"当前测量总涨缩值为:{onlinefixedmeasure}。");
                        // With MeasureNum 2 and scales 1.00012 and 1.00010, the second entry ends
                        // the cycle. The operator confirms the average 1.00011, which is then
                        // rounded to six decimals for publishing and storing.
                        if ((onlinefixedmeasurecount += 1) == OnlineConfiguration.Instance.MeasureNum)
                        {
                            MessWaitConfirm(null, "同步涨缩", $"测量完成,当前涨缩值为:{onlinefixedmeasure.X / onlinefixedmeasurecount:F6},{onlinefixedmeasure.Y / onlinefixedmeasurecount:F6}");
                            var newX = Math.Round(onlinefixedmeasure.X / onlinefixedmeasurecount, 6);
                            var newY = Math.Round(onlinefixedmeasure.Y / onlinefixedmeasurecount, 6);

                            // There are at most two publish attempts, and none when NeedMeasure is
                            // false. A failed first attempt asks the operator whether to resend. A
                            // refusal or a second failure shows the manual-entry notice. Success
                            // or either notice ends the loop through break.
                            for (int retryTime = 0; retryTime < 2 && OnlineConfiguration.Instance.NeedMeasure; retryTime++)
                            {
                                MQTT.Instance.PublishByFormat(TopicName.自动同步涨缩值, new PointD(newX, newY).ToJson(), false);
                                if (!MQTT.Instance.WaitMsgReturn(TopicName.自动同步涨缩值, out result))
                                {
                                    if (retryTime == 0 && MessageBox.Show($"发送涨缩值给下游 {result}，是否再次发送？", "警告", MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Warning) == DialogResult.Yes)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        MessageBox.Show("发送涨缩值给下游失败，请手动将涨缩值输入到料号中并生产。", "提示", MessageBoxButtons.OK,
                                          MessageBoxIcon.Information);
                                    }
                                }
                                else
                                {
                                    MessWaitConfirm(null, "同步涨缩", "下游固定涨缩值已修改", false, 3);
                                }
                                break;
                            }
                            // The job is updated and NeedMeasure cleared whatever the publish
                            // outcome, so the averaged values are kept locally even when
                            // downstream did not confirm them.
                            reg.RegistrationScaleX = newX;
                            reg.RegistrationScaleY = newY;
                            DBHelper.JobSystem.Update(reg);
                            OnlineConfiguration.Instance.NeedMeasure = false;
                            Info(platform.Name, $"测量完成,当前涨缩值为:{reg.RegistrationScaleX},{reg.RegistrationScaleY}。");
                            onlinefixedmeasure = default;
                            Cache.Set<PointD>("onlinefixedmeasure", onlinefixedmeasure);
                            // Clearing the sum and count makes the next call start a new cycle;
                            // the Set after this block stores the zero count again.
                            Cache.Set<double>("onlinefixedmeasurecount", 0);
                            onlinefixedmeasurecount = 0;
                        }
                        Cache.Set<double>("onlinefixedmeasurecount", onlinefixedmeasurecount);
                        Info(platform.Name, $"当前测量第:{onlinefixedmeasurecount + 1}次。");
                    }
                    // Each entry in this online routine sets the platform step to 取消曝光.
                    platform.Step = "取消曝光";
                }
                transform.Matrix = matrix;
            });
            return transformA;
        }
    }
}

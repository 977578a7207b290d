/*
 * Turns rows of alignment marks into the Y positions at which the alignment cameras are triggered
 * while the Y axis sweeps, and forwards status and table events to subscribers. GetTriggerPosition
 * converts each mark's ideal position into alignment coordinates and stores the resulting Y on the
 * mark. It files each mark under a trigger index in a left or right map, where the index is the
 * mark's position in YTriggerPos. It then checks the X spread on each side, the distance between
 * the two sides and the gap between neighbouring triggers. Finally it pads the Y range by braking
 * distance and a margin, reports the start, appends an end position and may move the axis to the
 * start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Zennenex.CalibrationLib.FlyPhotoOffsetCalibration;
using Zennenex.Cam.Common;
using Zennenex.Calibration;
using Zennenex.Database.GenericObject;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;
using Zennenex.Services.Scan;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow.Business;
using Zennenex.Product.Flow;
using Zennenex.Product.Imposition;
using Zennenex.Product.Job;
using Zennenex.ProduceInfo;
using Zennenex.ProduceInfo.TimeEstimating;
using Zennenex.ProduceInfo.CTStatistic;
using Zennenex.Kernal._2D;
using Zennenex.MachineVision;
using Zennenex.MsgQueue;
using Zennenex.Services.Process;
using Zennenex.Services.Scan.Assist;
using Zennenex.Services.Process.Covering;
using Zennenex.Product.Flow.MaterialVerifier;
using Zennenex.Services.Process.Unit;
using Zennenex.Entities;

namespace Zennenex.Services.Workflow
{
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Builds the fly-shot trigger list from mark rows in groupedMarks. Returns false with a
        /// reason in flyPhotoCondition when marks are missing or do not fit the view or axis
        /// spacing. The ref lists are filled as it goes, so on a false return they may hold partial
        /// data.
        /// </summary>
        private bool GetTriggerPosition(ITableConfiguration platform, List<List<RuntimeMarkInfo>> groupedMarks, ref List<double> YTriggerPos, ref Dictionary<int, RuntimeMarkInfo> LeftArray, ref Dictionary<int, RuntimeMarkInfo> RightArray, ref double YPosStart, ref string flyPhotoCondition)
        {
            bool result;

            // When no calibration matches this platform name, the method throws instead of
            // returning false, so callers must handle both outcomes.
            var flyPhotoCalbResult = CalibrationResultHelper.GetResult<FlyPhotoOffsetCalibrationResult>(ca => ca.PlatFormName == platform.Name);
            if (flyPhotoCalbResult == null)
            {
                throw new Exception("【" + platform.Name + "】飞拍没有标定结果");
            }
            // photoOffset stays zero in this method, so the stored alignment positions equal the
            // trigger positions.
            double photoOffset = 0;
            // Only the trigger list is reset; LeftArray and RightArray must arrive empty, because
            // keys restart at 0 and Dictionary.Add throws on a duplicate key, which the catch
            // below turns into an alarm.
            YTriggerPos.Clear();
            // PosList1 gathers positions filed as left and PosList2 those filed as right; in a
            // two-mark row the first mark in dictionary order is always treated as left.
            var PosList1 = new List<PointD>();
            var PosList2 = new List<PointD>();
            // The view height serves both as the Y tolerance for sharing one trigger and as the
            // largest X spread allowed within one side.
            var interval = AlignmentConfiguration.Instance.ViewHeight;
            // Every YTriggerPos entry gets exactly one index, so a key in LeftArray or RightArray
            // is the position of that mark's trigger in YTriggerPos.
            int TriggerIndex = 0;
            if (groupedMarks.Count == 0 || groupedMarks[0].Count == 0)
            {
                flyPhotoCondition = "料号中不存在靶点信息";
                result = false;
            }
            else
            {
                var FirstRowMarks = groupedMarks[0];
                var sampleCoordinate = FirstRowMarks[0].Coordinate;
                // Velocity comes from the first mark's Y axis and is used later to work out the
                // braking distance.
                var vel = sampleCoordinate.Y.MaxVelocity;
                var exposuretime = JobProviderService.Instance.Layers[platform.CurrentLayserSide].ExposureTime;
                Info(platform.Name, "飞拍-相机曝光值的补偿参数  Photo_Offset:{0},vel:{1},exposuretime{2}", photoOffset, vel, exposuretime);
                foreach (List<RuntimeMarkInfo> group in groupedMarks)
                {
                    try
                    {
                        // 获取 sortedAlignmentCoors 并按 alignment 坐标分组，并在每组内按 IdealWorldPosition.X 排序
                        var sortedAlignmentCoors = ZennenexContext.Get<List<ICoordinate>>(platform.Name, "sortedAlignmentCoors");
                        var dict = group.GroupBy(m => m.Coordinate)
                                        .ToDictionary(g => g.Key, g => g.OrderBy(m => m.IdealWorldPosition.X).ToList());
                        // An empty row makes Max throw; the catch below then fails the whole
                        // method.
                        var maxMarks = dict.Max(g => g.Value.Count);
                        // With three marks on one coordinate and one on another, idx 0 yields a
                        // pair while idx 1 and 2 yield single marks.
                        for (int idx = 0; idx < maxMarks; idx++)
                        {
                            // 依次取出每个坐标下的第 idx 个 mark
                            List<RuntimeMarkInfo> markList = dict.Values
                                                                 .Where(v => v.Count > idx)
                                                                 .Select(ms => ms[idx])
                                                                 .ToList();
                            // A lone mark is filed by which alignment camera name its camera name
                            // contains, with left checked first; if it matches neither, its
                            // alignment Y is still set but it gets no trigger and no index.
                            if (markList.Count == 1)
                            {
                                var mark1 = markList[0];
                                var position1 = CoordinatePositionHelper.ConvertExposureToAlignment(platform, mark1.Coordinate, mark1.IdealWorldPosition);
                                mark1.SetAligmentPos(position1.Y + photoOffset);
                                if (mark1.Coordinate.TopCamera.Name.Contains(platform.CoordAlgnmentLeft.TopCamera.Name))
                                {
                                    PosList1.Add(position1);
                                    YTriggerPos.Add(position1.Y);
                                    LeftArray.Add(TriggerIndex++, mark1);
                                }
                                else if (mark1.Coordinate.TopCamera.Name.Contains(platform.CoordAlgnmentRight.TopCamera.Name))
                                {
                                    PosList2.Add(position1);
                                    YTriggerPos.Add(position1.Y);
                                    RightArray.Add(TriggerIndex++, mark1);
                                }
                                continue;
                            }
                            else if (markList.Count > 2)
                            {
                                flyPhotoCondition = "有一行mark点数量大于2";
                                Info(platform.Name, "marks.Count !=2 ");
                                result = false;
                                return result;
                            }
                            else // 原有两个点的处理逻辑
                            {
                                var mark1 = markList[0];
                                var mark2 = markList[1];
                                var pos1 = CoordinatePositionHelper.ConvertExposureToAlignment(platform, mark1.Coordinate, mark1.IdealWorldPosition);
                                var pos2 = CoordinatePositionHelper.ConvertExposureToAlignment(platform, mark2.Coordinate, mark2.IdealWorldPosition);
                                PosList1.Add(pos1);
                                PosList2.Add(pos2);
                                //飞拍坐标有偏差
                                if (Math.Abs(pos1.Y - pos2.Y) < interval)  //单边飞拍
                                {
                                    // Both marks share one trigger at their midpoint and one index
                                    // in both maps; for example, Y 100 and 102 with a view of 5
                                    // give a single trigger at 101.
                                    var posY = (pos1.Y + pos2.Y) / 2;
                                    mark1.SetAligmentPos(posY + photoOffset);
                                    mark2.SetAligmentPos(posY + photoOffset);
                                    YTriggerPos.Add(posY);
                                    LeftArray.Add(TriggerIndex, mark1);
                                    RightArray.Add(TriggerIndex, mark2);
                                    TriggerIndex++;
                                    continue;
                                }
                                else
                                {
                                    // Marks too far apart get separate triggers, added in
                                    // ascending Y so the lower one takes the smaller index; for
                                    // example, left at 200 and right at 150 give right index n and
                                    // left index n+1.
                                    mark1.SetAligmentPos(pos1.Y + photoOffset);
                                    mark2.SetAligmentPos(pos2.Y + photoOffset);
                                    if (pos1.Y < pos2.Y)
                                    {
                                        YTriggerPos.Add(pos1.Y);
                                        LeftArray.Add(TriggerIndex++, mark1);
                                        YTriggerPos.Add(pos2.Y);
                                        RightArray.Add(TriggerIndex++, mark2);
                                        continue;
                                    }
                                    else
                                    {
                                        YTriggerPos.Add(pos2.Y);
                                        RightArray.Add(TriggerIndex++, mark2);
                                        YTriggerPos.Add(pos1.Y);
                                        LeftArray.Add(TriggerIndex++, mark1);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading a row raises alarm 7305 as high level and not
                        // releasable, then ends the method without processing further rows.
                        RaiseAlarm(7305, "Get mark failed:" + ex.Message, AlarmLevel.High, AlarmRelease.CannotRelease);
                        Error(platform.Name, "Get mark error.", ex);
                        flyPhotoCondition = "获取靶点失败";
                        result = false;
                        return result;
                    }
                }
                // An empty side keeps a spread of 0 and an average of 0, and the average check
                // below reads an average of exactly 0 as that side being absent.
                double PosAvgX1 = 0;
                double PosAvgX2 = 0;
                double PosMax1 = 0;
                double PosMin1 = 0;
                double PosMax2 = 0;
                double PosMin2 = 0;
                if (PosList1.Count > 0)
                {
                    PosMax1 = PosList1.Max(pos => pos.X);
                    PosMin1 = PosList1.Min(pos => pos.X);
                    PosAvgX1 = PosList1.Average(pos => pos.X);
                }
                if (PosList2.Count > 0)
                {
                    PosMax2 = PosList2.Max(pos => pos.X);
                    PosMin2 = PosList2.Min(pos => pos.X);
                    PosAvgX2 = PosList2.Average(pos => pos.X);
                }
                // All marks seen by one side must lie within one view width along X.
                if ((PosMax1 - PosMin1) > interval || (PosMax2 - PosMin2) > interval)
                {
                    Info(platform.Name, "Left CCD MaxDis:{0} or Right CCD MaxDis:{1} not in one vision", (PosMax1 - PosMin1), (PosMax2 - PosMin2));
                    flyPhotoCondition = $"存在一列靶点的最大X值与最小X值，差值超过视野范围{interval}";
                    result = false;
                }
                else if ((PosAvgX2 != 0) && (PosAvgX1 != 0) && (Math.Abs(PosAvgX1 - PosAvgX2) < AlignmentConfiguration.Instance.AxesDistance))
                {
                    Info(platform.Name, "Left CCD Average X:{0} or Right CCD Average X:{1} not in one vision", PosAvgX1, PosAvgX2);
                    flyPhotoCondition = $"存在一行靶点的最大X值与最小X值，小于对位轴间距{AlignmentConfiguration.Instance.AxesDistance}";
                    result = false;
                }
                else
                {
                    // Only neighbours in list order are compared, so each trigger must lie at
                    // least one view height from the next entry.
                    for (var i = 0; i < YTriggerPos.Count - 1; i++)
                    {
                        var yi = YTriggerPos[i];
                        var yj = YTriggerPos[i + 1];
                        if (Math.Abs(yi - yj) < interval)
                        {
                            Info(platform.Name, "Y trigger position [{0},{1}]less than {2}", yi, yj, interval);
                            flyPhotoCondition = $"单拼中上下两个靶点在同一个视野内，视野为{interval}";
                            result = false;
                            return result;
                        }
                    }
                    var yp = YTriggerPos.Max();
                    var yn = YTriggerPos.Min();

                    // The deceleration equals the acceleration, so ap and dn both become v²/a,
                    // twice the stopping distance; for example, v 500 and a 5000 give 25 doubled
                    // to 50.
                    double a = sampleCoordinate.Y.Acceleration;
                    double d = a;
                    double ap = 0.5 * Math.Pow(vel, 2) / a;
                    ap = ap * 2;
                    double dn = 0.5 * Math.Pow(vel, 2) / d;
                    dn = dn * 2;
                    var positiveLimit = sampleCoordinate.Y.PositiveLimit;
                    var negativeLimit = sampleCoordinate.Y.NegativeLimit;

                    yp = yp + ap;
                    double margin = 30;
                    // 条件：若 (yp + 可调整的距离) > positiveLimit，则更新 yp
                    while (yp + margin > positiveLimit)
                    {
                        margin = margin - 3;
                        if (margin <= 0)
                        {
                            break;
                        }
                    }
                    yp = yp + margin;
                    // If even a zero margin leaves yp past the limit, yp is clamped to 3 inside
                    // the limit.
                    if (yp > positiveLimit)
                    {
                        yp = positiveLimit - 3;
                    }

                    yn = yn - dn;
                    // The start is taken from the padded top, so the sweep runs from high Y toward
                    // the lowest trigger.
                    YPosStart = yp;
                    // The margin resets to 30 and the same shrinking rule pads the bottom against
                    // the negative limit.
                    margin = 30;
                    while ((yn - margin) < negativeLimit)
                    {
                        margin = margin - 3;
                        if (margin <= 0)
                        {
                            break;
                        }
                    }
                    yn = yn - margin;
                    if (yn < negativeLimit)
                    {
                        yn = negativeLimit + 3;
                    }
                    // The padded bottom is appended as a final entry with no mark key, so
                    // YTriggerPos holds one more entry than there are trigger indices.
                    YTriggerPos.Add(yn);
                    // The axis is moved up to the start only when its ideal Y lies below it, and
                    // WaitDone(3000) bounds the wait.
                    if (FirstRowMarks[0].Coordinate.GetIdealPos().Y < yp)
                        FirstRowMarks[0].Coordinate.BeginMove(AxisType.Y, yp).WaitDone(3000);

                    result = true;
                }
            }

            return result;
        }
        /// <summary>
        /// 打印状态更新
        /// </summary>
        /// <param name="status"></param>
        private void ChangePrintStatus(bool status)
        {
            // The delegate is invoked without a null check, unlike the two handlers below.
            PrintStatus.Invoke(status);
        }

        /// <summary>
        /// 拼板面状态更新
        /// </summary>
        /// <param name="table"></param>
        private void LayerSideTrigger(ITableConfiguration table)
        {
            // The table is wrapped in TableEventArgs with this workflow as the sender; nothing
            // happens when there are no subscribers.
            LayerSideEventHandler?.Invoke(this, new TableEventArgs(table));
        }
        private void TableCTUpdate(ITableConfiguration table)
        {
            // Works the same way as LayerSideTrigger but raises TableCTEventHandler.
            TableCTEventHandler?.Invoke(this, new TableEventArgs(table));
        }
     
    }
}

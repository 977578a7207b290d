/*
 * Runs a fly-by mark capture on an alignment table. FlyPhotoFindMark stores the table and the two
 * grab-count-to-mark maps in shared fields, sets up Y-axis triggers, starts the cameras and
 * subscribes Fly_ImageReceived, then moves along Y and stops any camera still snapping. Each
 * received image is matched to a mark by camera name and grab count, attached to that mark, and
 * detection runs on a separate task. The shared fields are assigned before the cameras start so
 * the handler can read them. FlyGroupMarks splits marks into one list per column of local regions,
 * measured relative to the locator location.
 */
using Zennenex.Cam.Common.RecipeDesign;
using Zennenex.CalibrationLib;
using Zennenex.Entities;
using Zennenex.Entities.Enums;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Entities.ZennenexMachine;
using Zennenex.JobCommonUI.Editor.Evaluation;
using Zennenex.JobCommonUI.Editor.RecipeDesign.TwoDim;
using Zennenex.JobCommonUI.Editor.RecipeDesign.TwoDim.Values;
using Zennenex.JobCommonUI.Editor.Wizards;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal._3D.EasyVectorMath;
using Zennenex.Kernal.Algorithm;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.DbPersist;
using Zennenex.Kernal.Thread;
using Zennenex.Localization;
using Zennenex.MachineVision;
using Zennenex.MachineVision.Linears;
using Zennenex.MachineVision.LineScanner;
using Zennenex.MachineVision.MarkFinder;
using Zennenex.Plugin.Common;
using Zennenex.Plugin.Common.ImageAlgoHost;
using Zennenex.Plugin.Common.Plugins.Algorithm;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.ProduceInfo;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Plugin;
using Zennenex.Product.PlugIns;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Job;
using Zennenex.Services.TypeExtension.TwoDim;
using Zennenex.Simulation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using static Zennenex.Services.Job.JobProviderService;
using static Zennenex.Services.TypeExtension.TwoDim.RecipeDesign;
namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        public void FlyPhotoFindMark(ITableConfiguration table, List<double> idealPositions, IPulseTrigger trigger, Dictionary<int, RuntimeMarkInfo> leftmark, Dictionary<int, RuntimeMarkInfo> rightmark, List<ICamera> camera, bool isEnd)
        {
            try
            {
                Fly_Table = table;
                Fly_LeftMark = leftmark;
                Fly_RightMark = rightmark;

                //开始脉冲Y方向，X方向位置
                var divide = 1; //分频
                var startIndex = 0;//跳过 起始位置的脉冲
                // With five ideal positions, startIndex is 0 and endIndex is 3, the index before
                // the last entry.
                var endIndex = idealPositions.Count - 2;//跳过 终止位置的脉冲
                table.CoordAlgnmentLeft.SetTrigger(AxisType.Y, divide, idealPositions, startIndex, endIndex, "");

                //拍照前参数配置
                var layer = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                camera.ForEach(c =>
                {
                    // Exposure comes from the layer for the table's current side.
                    c.ExposureTime = layer.ExposureTime;

                    // Snapping starts with coaxial light, waiting up to 2000 ms. A failure throws,
                    // raises alarm 7306 below, and still runs the finally block.
                    if (!c.StartSnap(LightingType.CoaxialLightOn).WaitDone(2000, true))
                        throw new Exception(c.Name + " StartSnap fail");
                    c.ImageReceived += Fly_ImageReceived;
                });

                //启动Y运动和飞拍
                var start_pos = table.CoordAlgnmentLeft.GetIdealPos();
                // Not at the end: move to the last ideal position. At the end: move only when Y is
                // past the locator, to 25 below it. Both moves wait up to 8000 ms.
                if (!isEnd)
                {
                    CoordinatePositionHelper.MoveAlignment_Y(table, idealPositions.LastOrDefault()).WaitDone(8000, true);
                }
                else if (table.CoordAlgnmentLeft.GetIdealPos().Y > table.LocatorLocation.Y)
                    CoordinatePositionHelper.MoveAlignment_Y(table, table.LocatorLocation.Y - 25).WaitDone(8000, true);
                //检查所有相机是否拍照结束
                PluginHelper.QueryPlugins<ICamera>(FilterAddonState.Initialized).AsParallel().ForAll(c =>
                {
                    // This checks every initialized camera plugin, not only the passed list, and
                    // stops each one that is still snapping.
                    if (c.Snapping)//关掉
                        c.StopSnap().WaitDone();
                });
                var end_pos = table.CoordAlgnmentLeft.GetIdealPos();
                Info(table.Name, $"对位飞拍start_pos:{start_pos},对位飞拍end_pos:{end_pos}");
            }
            catch (Exception e)
            {
                // The alarm is raised with stop level and must be reset.
                RaiseAlarm(7306, "FlyPhoto failed:" + e.Message, Product.Alarm.AlarmLevel.Stop, Product.Alarm.AlarmRelease.Reset, null);
                Error(Fly_Table.Name, $"FlyPhoto failed.", e);
            }
            finally
            {
                //关闭脉冲
                trigger.StopTrigger(table.CoordAlgnmentLeft.Y, "");
                // Unsubscribing in finally keeps later grabs from reaching the handler, even after
                // a failure. Removing a handler that was never added does nothing.
                camera.ForEach(c => c.ImageReceived -= Fly_ImageReceived);
            }
        }

        /// <summary>
        /// Returns one list per group of windows that share the same Left edge.
        /// </summary>
        public List<List<RuntimeMarkInfo>> FlyGroupMarks(ITableConfiguration table, IEnumerable<RuntimeMarkInfo> marks)
        {
            var list = new List<List<RuntimeMarkInfo>>();
            var windows = JobProviderService.Instance.LocalRegions.Select(c => c.Item1);
            var locatorLocation = table.LocatorLocation;
            var columns = windows.GroupBy(c => c.Left);
            foreach (var column in columns)
            {
                // Each column's region is the bounding box of its windows. For example, windows
                // spanning bottom 0 to top 10 and bottom 20 to top 30, both from left 0 to right
                // 10, combine to left 0, right 10, bottom 0, top 30.
                var flyRegion = new RectD(new PointD(column.Min(c => c.Left), column.Min(c => c.Bottom)), new PointD(column.Max(c => c.Right), column.Max(c => c.Top)));
                // A mark's ideal world position, made relative to the locator, decides its column.
                // A mark can land in several lists or in none.
                list.Add(marks.Where(c => flyRegion.Contains((c.IdealWorldPosition - locatorLocation).ToPointD())).ToList());
            }
            return list;
        }
        private void Fly_ImageReceived(ICamera camera, CameraImageData imgData)
        {
            RuntimeMarkInfo mark = null;
            try
            {
                // The current grab count is the key into the map for whichever top camera produced
                // the image.
                if (camera.Name == Fly_Table.CoordAlgnmentLeft.TopCamera.Name && Fly_LeftMark.ContainsKey(camera.GrabCount))
                {
                    mark = Fly_LeftMark[camera.GrabCount];
                }
                else if (camera.Name == Fly_Table.CoordAlgnmentRight.TopCamera.Name && Fly_RightMark.ContainsKey(camera.GrabCount))
                {
                    mark = Fly_RightMark[camera.GrabCount];
                }
                if (mark == null)
                {
                    // Images with no matching mark are ignored.
                    return;
                }
                mark.ResetHandle();
                mark.SetCurrentImage(imgData);
                // Detection runs on a task started here, so the handler returns without waiting
                // for GetMarks.
                ZennenexHandle.StartNew(() =>
                {
                    mark.GetMarks(Fly_Table);
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without raising an alarm.
                throw;
            }
            catch (Exception e)
            {
                RaiseAlarm(7307, "Fly ImageReceived failed:" + e.Message, Product.Alarm.AlarmLevel.Stop, Product.Alarm.AlarmRelease.Reset, null);
                Error(Fly_Table.Name, $"Camera: [{camera.Name}] fly imageReceived failed.", e);
                // After raising alarm 7307, the mark is still reported through
                // OnAlignmentMarkGrapped.
                OnAlignmentMarkGrapped(mark);
            }
        }
    }
}

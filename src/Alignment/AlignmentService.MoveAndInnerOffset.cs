/*
 * Plans and starts X-axis moves for a platform's two alignment coordinates, and loads an
 * inner-compensation matrix from a CSV file. Both moveX overloads pick a first mark and turn its
 * ideal world position into an alignment position with CoordinatePositionHelper. They then choose
 * a target for the other coordinate's X axis, either from another mark or from an offset of
 * AxesDistance. Finally they start a motion-controller move whose handle is stored in
 * ZennenexContext under "move_x", where the next call finds it. ManualMatchAlignmentMarks logs
 * unmatched marks and applies the configured failure action. GetInnerOffsetMatrix matches a mark
 * length against BLED pair distances to choose the CSV file, which ReadCSV parses into a 3x3
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Zennenex.CalibrationLib;
using Zennenex.Cam.Common;
using Zennenex.Entities;
using Zennenex.Kernal;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins;
using Zennenex.Plugin.Common.Plugins.MachineVision;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Product.Flow;
using Zennenex.Product.Plugin;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Job;

namespace Zennenex.Services.Alignment
{
    public partial class AlignmentService : ServiceBase
    {
        /// <summary>
        /// 移动X
        /// </summary>
        /// <param name="platform"></param>
        /// <param name="markGroup"></param>
        /// <param name="priorityMark"></param>
        /// <returns></returns>
        public IDictionary<IAxis, double> moveX(ITableConfiguration platform, List<RuntimeMarkInfo> markGroup, RuntimeMarkInfo priorityMark = null)
        {      
            // Groups the marks by coordinate, ordered by each coordinate's ideal X. The code after
            // this relies on the dictionary enumerating its keys in insertion order, so the first
            // key is the leftmost coordinate.
            var markGroups = markGroup
                .GroupBy(m => m.Coordinate)
                .OrderBy(c => c.Key.GetIdealPos().X)
                .ToDictionary(group => group.Key, group => group.ToList());
            // When a priority mark is given and its coordinate is not first, the order is reversed
            // so the coordinate with the largest ideal X comes first. For example, with coordinate
            // A at X=100, coordinate B at X=600 and the priority mark on B, B leads and drives the
            // first axis.
            if (priorityMark != null && markGroups.Keys.FirstOrDefault() != priorityMark.Coordinate)
                markGroups = markGroups.OrderByDescending(c => c.Key.GetIdealPos().X)
                    .ToDictionary(c => c.Key, c => c.Value);
            //第一个坐标系的一行的最低的一个靶标
            var firstMark = markGroups.Values.FirstOrDefault().OrderBy(m => m.IdealWorldPosition.X)
                .FirstOrDefault();
            // AxesDistance is the X spacing the two alignment axes must keep. It decides whether
            // the second axis can go straight to a real mark.
            var alignmentAxesDistance = AlignmentConfiguration.Instance.AxesDistance;
            IDictionary<IAxis, double> axesPosDic = new Dictionary<IAxis, double>();
            var firstCorrdPos = firstMark.IdealWorldPosition;
            // The first axis target is the first mark's position converted into alignment space,
            // and only its X is used.
            var firstAlignPos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, firstMark.Coordinate, firstCorrdPos);
            axesPosDic.Add(firstMark.Coordinate.X, firstAlignPos.X);

            {
                // nextCoord is null when every mark belongs to one coordinate.
                var nextCoord = markGroups.Keys.Skip(1).FirstOrDefault();


                //空出一个副表已定位的positionY不会为0
                var otherMarkGroups = markGroups.Values.Skip(1).ToList();
                // positionY stays zero when there is no second group. With nextCoord null this
                // falls into the computed-position branch below.
                PointD positionY = PointD.Zero;
                if (nextCoord != null)
                {
                    var yAlignMark = otherMarkGroups.FirstOrDefault();
                    if (yAlignMark != null)
                    {
                        // In the second group the mark with the greatest Y is chosen. Its whole
                        // point, including X, becomes the candidate target for the other axis.
                        var yAlignMarkMarker = yAlignMark.OrderByDescending(m => m.IdealWorldPosition.Y).FirstOrDefault();
                        positionY = yAlignMarkMarker.IdealWorldPosition;
                    }
                }
                // Example: with AxesDistance 300, a first mark at X=100 and a candidate at X=500,
                // the gap of 400 exceeds 300, so the second axis moves to the candidate. A gap of
                // 250 would use a computed position instead.
                if (nextCoord != null && Math.Abs(positionY.X - firstCorrdPos.X) > alignmentAxesDistance)//如果另外一个坐标系在运动范围内直接移到这个位置
                {
                    var otherAlignPos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, nextCoord, positionY);
                    axesPosDic.Add(nextCoord.X, otherAlignPos.X);
                }
                else//另外一个坐标系不在运动范围内需要算一个位置
                {
                    CalculateOtherAxisPos(platform, firstMark.Coordinate, firstCorrdPos, axesPosDic);
                }
            }
            // Waits for any earlier X move on this platform to finish, so that GetPosition below
            // reads settled axis positions.
            var moveXHandle = ZennenexContext.Get<ZennenexHandle>(platform.Name, "move_x");
            moveXHandle?.WaitDone();

            // Only the first and last entries are checked, which with two entries covers both
            // axes. If both are already within 0.001 of their targets, no move is started.
            if (Math.Abs(axesPosDic.First().Key.GetPosition() - axesPosDic.First().Value) > 0.001 ||
                Math.Abs(axesPosDic.Last().Key.GetPosition() - axesPosDic.Last().Value) > 0.001)
            {
                // Stores the new move handle so the next moveX call on this platform waits on it.
                ZennenexContext.Set<ZennenexHandle>(platform.Name, "move_x", PluginHelper.QueryPlugin<IMotionController>(FilterAddonState.RunningState)
                   .BeginMove(axesPosDic));
            }
            // The targets are returned even when no move was started.
            return axesPosDic;
        }

        /// <summary>
        /// Adds to pos an X target for the coordinate that is not currentCoordinate, placed
        /// AxesDistance away from currentPos in exposure space. The sorted coordinate list must
        /// already be stored in ZennenexContext under "sortedAlignmentCoors". Any failure is logged
        /// and rethrown as AlignmentServiceException.
        /// </summary>
        private void CalculateOtherAxisPos(ITableConfiguration platform, ICoordinate currentCoordinate, PointD currentPos,
            IDictionary<IAxis, double> pos)
        {
            try
            {
                var alignmentAxesDistance = AlignmentConfiguration.Instance.AxesDistance;
                var sortedAlignmentCoors = ZennenexContext.Get<List<ICoordinate>>(platform.Name, "sortedAlignmentCoors");

                // With a two-entry list, 1 - index maps index 0 to 1 and index 1 to 0, picking the
                // other coordinate.
                var otherCoord = sortedAlignmentCoors[1 - sortedAlignmentCoors.IndexOf(currentCoordinate)];

                var target = PointD.Zero;
                // The first coordinate in the sorted list puts its partner to the right and the
                // second puts it to the left. Example: index 0, currentPos X=100, AxesDistance 300
                // gives target X=400, which is then converted through the other coordinate.
                if (sortedAlignmentCoors.IndexOf(currentCoordinate) == 0)
                    target = currentPos.Offset(alignmentAxesDistance, 0);
                else
                    target = currentPos.Offset(-alignmentAxesDistance, 0);

                var otherAlignPoss = CoordinatePositionHelper.ConvertExposureToAlignment(platform, otherCoord, target);
                Dump(platform.Name, $"后-不包含两个坐标系或者距离不够-{otherCoord.X.Name}-准备移动2-{DateTime.Now}-:{otherAlignPoss.X}");
                pos.Add(otherCoord.X, otherAlignPoss.X);
            }
            catch (Exception e)
            {
                Log.Error(this, e.Message);
                Plugin.Common.Plugins.PluginLog.PluginLoggerHelper.StackInfoDetail(this, e);

                throw new AlignmentServiceException(0, "计算另外一个Mark坐标出错", e);
            }
        }

        /// <summary>
        /// Grouped-marks variant: only the first group is split by coordinate, with no ordering by
        /// coordinate X. The first coordinate is therefore whichever one the group's marks list
        /// first.
        /// </summary>
        public IDictionary<IAxis, double> moveX(ITableConfiguration platform, List<List<RuntimeMarkInfo>> groupedMarks)
        {      
            //把第一个靶点分组
            var firstGroup = groupedMarks.FirstOrDefault();
            var markGroups = firstGroup
                .GroupBy(m => m.Coordinate)
                .ToDictionary(group => group.Key, group => group.ToList());

            //第一个坐标系的一行的最低的一个靶标
            var firstMark = markGroups.Values.FirstOrDefault().OrderBy(m => m.IdealWorldPosition.X)
                .FirstOrDefault();
            var alignmentAxesDistance = AlignmentConfiguration.Instance.AxesDistance;
            IDictionary<IAxis, double> axesPosDic = new Dictionary<IAxis, double>();
            var firstCorrdPos = firstMark.IdealWorldPosition;
            var firstAlignPos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, firstMark.Coordinate,
                firstCorrdPos);
            // TraceBegin records the planned position under a "moveX1" key for this platform.
            TraceBegin(platform.Name, "moveX1", $"moveX1-{firstMark.Coordinate.X.Name}-准备移动-{DateTime.Now}-:{firstAlignPos}");
            axesPosDic.Add(firstMark.Coordinate.X, firstAlignPos.X);

            {
                var otherCoords = markGroups.Keys.Skip(1).ToList();
                var otherMarksGroup = markGroups.Values.Skip(1).ToList();
                // Two or more coordinates in the first group: the second coordinate's highest-Y
                // mark is the target, but only if it lies more than AxesDistance away in X.
                if (otherCoords.Count > 0)
                {

                    var otherCoord = otherCoords.FirstOrDefault();
                    var yAlignMarkMarker = otherMarksGroup.FirstOrDefault().OrderByDescending(m => m.IdealWorldPosition.Y).FirstOrDefault();
                    var positionY = yAlignMarkMarker.IdealWorldPosition;
                    if (Math.Abs(positionY.X - firstCorrdPos.X) > alignmentAxesDistance)//如果另外一个靶点坐标系在运动范围内直接移到这个位置
                    {
                        var otherAlignPos = CoordinatePositionHelper.ConvertExposureToAlignment(platform, otherCoord, positionY);
                        TraceBegin(platform.Name, "moveX2", $"moveX2-{otherCoord.X.Name}-准备移动-{DateTime.Now}-:{otherAlignPos}");
                        axesPosDic.Add(otherCoord.X, otherAlignPos.X);
                    }
                    else//另外一个坐标系不在运动范围内需要算一个位置
                    {
                        // When the marks in a row are too close for both axes, the job cannot be
                        // flown and an exception stops the run. Unlike the single-list overload,
                        // no position is computed in that case.
                        var info = $"当前料号不满足飞拍条件，料号中存在一行靶点的最大X值与最小X值的差值{Math.Abs(positionY.X - firstCorrdPos.X):F2}";
                        info += $"小于对位轴间距{AlignmentConfiguration.Instance.AxesDistance}";
                        Log.Warn(platform, info);
                        throw new Exception(info);
                    }
                }
                else
                {
                    // Only one coordinate is in the first group, so the partner coordinate comes
                    // from the sorted list stored for this platform.
                    var sortedAlignmentCoors = ZennenexContext.Get<List<ICoordinate>>(platform.Name, "sortedAlignmentCoors");
                    var otherCoord = sortedAlignmentCoors[1 - sortedAlignmentCoors.IndexOf(firstMark.Coordinate)];
                    var target = PointD.Zero;

                    // The sign follows the same rule as CalculateOtherAxisPos: +AxesDistance when
                    // the first coordinate is index 0, otherwise -AxesDistance.
                    var otherAxisOffset = (sortedAlignmentCoors.IndexOf(firstMark.Coordinate) == 0
                        ? +1
                        : -1) * alignmentAxesDistance;// 控制左右离得距离

                    // The first mark of the next group is preferred as the target when it is more
                    // than AxesDistance away in X. Example: first mark X=100, next group mark
                    // X=450, AxesDistance 300 gives a gap of 350, so the axis targets that mark.
                    var firstRowSecondGroup = groupedMarks.Skip(1).FirstOrDefault(); ;

                    if (firstRowSecondGroup != null)
                    {
                        var toNextGroup = firstRowSecondGroup.FirstOrDefault().IdealWorldPosition - firstMark.IdealWorldPosition;
                        if (Math.Abs(toNextGroup.X) > alignmentAxesDistance)
                        {
                            target = firstRowSecondGroup.FirstOrDefault().IdealWorldPosition;
                        }
                    }

                    // A zero target means no usable next-group mark was found, so the offset
                    // position is used.
                    if (target.IsZero)
                    {
                        target = firstMark.IdealWorldPosition.Offset(otherAxisOffset, 0);
                    }

                    TraceBegin(platform.Name, "target", $"一个坐标系 coorother:{otherCoord.Name} target:{target}");
                    var otherAlignPoss = CoordinatePositionHelper.ConvertExposureToAlignment(platform, otherCoord, target);
                    TraceBegin(platform.Name, "moveX2", $"moveX2-{otherCoord.X.Name}-准备移动2-{DateTime.Now}-:{otherAlignPoss}");
                    axesPosDic.Add(otherCoord.X, otherAlignPoss.X);
                }
            }
            // Unlike the other overload, this one neither waits on a previous handle nor skips an
            // unneeded move; it always starts a new move.
            ZennenexContext.Set<ZennenexHandle>(platform.Name, "move_x",
                PluginHelper.QueryPlugin<IMotionController>(FilterAddonState.RunningState)
                    .BeginMove(axesPosDic));
            return axesPosDic;
        }
        /// <summary>
        /// 手动对位
        /// </summary>
        /// <param name="notMatchedMarks">多个线程同时调用的时候会出现有些片段被合并到了一起，应该手动对齐，但实际上已经被对齐了一部分</param>
        public void ManualMatchAlignmentMarks(ITableConfiguration platform,
                                                IDictionary<RectD, List<RuntimeMarkInfo>> notMatchedMarks)
        {
            // Logs every unmatched mark together with the region key it was grouped under.
            Warn(platform.Name, "NOT MATCHED:");
            foreach (var pair in notMatchedMarks)
            {
                foreach (var mark in pair.Value)
                {
                    Warn(platform.Name, "R:[{0}]==>>{1}", pair.Key, mark);
                }
            }
            switch (AlignmentConfiguration.Instance.MarkMatchedFailedAction)
            {
                case MarkMatchedFailedAction.Manual:
                    {
                        // A true result from the manual-match handler is treated as a user cancel
                        // and ends the exposure work with OperationCanceledException.
                        if (OnAlignmentMarksManualMatch(notMatchedMarks, platform))
                            throw new OperationCanceledException(Resources.RX.GetString("ZENNENEX_USER_CANCEL_EXPOSURE_WORK"));

                        break;
                    }
                case MarkMatchedFailedAction.Exception:
                    {
                        // Any other configured action falls through, so the method only logs and
                        // returns.
                        throw new MarkNotMatchedException(0, "存在靶点没有抓取成功.");
                    }
            }
        }

        #region Inner
        /// <summary>
        /// Fills a 9-element array in row-major order from the first three values of each of the
        /// first three lines, so index j*3+i holds row j, column i. It returns false for a missing
        /// file, too few lines or fields, or a value double.TryParse rejects, and matData may then
        /// be partly filled.
        /// </summary>
        private bool ReadCSV(string filePath, out double[] matData)
        {
            matData = new double[9];
            if (!File.Exists(filePath))
                return false;
            var lines = File.ReadAllLines(filePath);
            if (lines.Length < 3)//内部补偿用到的数据只有下边三行
                return false;
            for (var j = 0; j < 3; j++)
            {
                var values = lines[j].Split(',');
                if (values.Length < 3)
                    return false;
                for (var i = 0; i < 3; i++)
                {
                    double val = 0;
                    if (!double.TryParse(values[i], out val))
                        return false;
                    matData[j * 3 + i] = val;
                }
            }
            return true;
        }
        /// <summary>
        /// 获取影像板内部补偿数据
        /// </summary>
        /// <param name="length">目前Mark点的长度</param>
        /// <returns>内部补偿的矩阵</returns>
        private Matrix GetInnerOffsetMatrix(ITableConfiguration platform, double length)
        {
            // filePath starts as the folder itself. If no BLED pair matches, ReadCSV gets a
            // directory path, File.Exists fails, and the default matrix is kept.
            var filePath = Application.StartupPath + "\\..\\configs\\";
            string folder = filePath;
            // A pair matches when the mark length is strictly within ±20 of its distance. Example:
            // a distance of 500 accepts lengths from 480 to 520, both ends excluded.
            var tolerance = 20;
            double[] matData = null;
            Matrix innerMat = Matrix.CreateDefault();
            foreach (var table in TableManager.Instance.Tables)
            {
                // Table BLED ids are prefixed with "B" to match the calibration results' BLedName
                // values.
                var bledNames = table.Bleds.Split(',').ToList().Select(c => string.Format("{0}{1}", "B", c));
                var bledCrs = CalibrationResultHelper.GetResults<CalibrationLib.BLedLocationCalibration.BledLocationCalibrationResult>().Where(c => bledNames.Contains(c.BLedName));
                var bledLocations = new Dictionary<string, PointD>();
                // If a BLED has several calibration results, only the first one's location is
                // kept.
                bledCrs.ForAll(r =>
                {
                    if (!bledLocations.ContainsKey(r.BLedName))
                    {
                        bledLocations.Add(r.BLedName, r.bledLocation);
                    }
                });

                // BLEDs are sorted by X, and the leftmost one is the reference for every pair
                // distance; the file name is the first BLED name plus the matched BLED name. A
                // table without calibrated BLEDs has no pair and is passed over.
                var bledPoints = bledLocations.OrderBy(c => c.Value.X).ToArray();
                if (bledPoints.Length == 0) continue;
                var bledFirstPos = bledPoints[0];
                var distances = bledPoints.Skip(1).ToDictionary(c => c.Key, c => bledFirstPos.Value.GetDistance(c.Value));
                foreach (var d in distances)
                {
                    // Every table is scanned, but only the current platform's table sets filePath.
                    // A later matching pair overwrites an earlier one.
                    if (length > d.Value - tolerance && length < d.Value + tolerance)
                    {
                        if (table.Name == platform.Name)
                        {
                            var onlineFileCalib = this.GetOnlineFileCalib(table);
                            // The file name is the reference BLED name, then the matched BLED
                            // name, then the online suffix, then ".csv".
                            filePath = $"{folder}{bledFirstPos.Key}{d.Key}{onlineFileCalib}.csv";
                        }
                    }
                }
            }
            // The loaded matrix is used only when the platform has no vertical BLEDs or the
            // current job's format height is below VerticalBledsMinHeight. Otherwise the default
            // matrix is returned.
            if (ReadCSV(filePath, out matData) && (platform.VerticalBleds == "" || JobProviderService.Instance.CurrentJob.FormatHeight < platform.VerticalBledsMinHeight))
            {
                innerMat = new Matrix(matData);
                Info(platform.Name, $"Load inner matrix :{filePath}. success");
                Info(platform.Name, "The inner matrix :{0}", innerMat);
            }
            else
                Info(platform.Name, "Load inner matrix :{0}. missed use default matrix Or inner has three BledMark Or JobInfo.Height < 355", filePath);
            return innerMat;
        }

        /// <summary>
        /// Returns an empty suffix unless online mode, an online PLC, Normal run mode and a need
        /// for alignment all hold, and the job is not a BottomInner job on a front layer side.
        /// </summary>
        private string GetOnlineFileCalib(ITableConfiguration table)
        {
            var plcController = PluginHelper.QueryPlugins<IPlcController>(FilterAddonState.RunningState)
                   .Where(c => c.Enable)
                   .FirstOrDefault();

            string suffix = string.Empty;
            if (OnlineConfiguration.Instance.OnlineMode && plcController.PlcLocation == Zennenex.Plugin.Common.Plugins.PLC.PlcLocation.Online &&
               SystemConfiguration.Instance.RunMode == Entities.ZennenexExposure.RunMode.Normal &&
               JobProviderService.Instance.NeedAlignment &&
               (JobProviderService.Instance.CurrentJob.JobType != Entities.ZennenexJob.JobType.BottomInner || !(table.CurrentLayserSide == Entities.ZennenexJob.LayerSide.Front)))
            {
                var upName = ZennenexContext.Get<string>(table.Name, "UpTableName");
                // The suffix joins the upstream table's side, read from its name, with this
                // table's own side. Example: an upstream name containing 左 and a table name
                // containing 右 give "-左右".
                suffix = upName.Contains("左") ? "-左" : "-右";
                suffix += table.Name.Contains("左") ? "左" : "右";
            }
            return suffix;
        }
        #endregion
    }
}

/*
 * Turns BLED location calibration results into two or three alignment marks for a table, then
 * drives the cameras to those marks to measure a real-time compensation for each one.
 * PhotoBledSupToMarkInfo picks the marks, ties each to the left or right alignment camera, and
 * stores them in ZennenexContext under the table name. It also stores a focus height there.
 * BledSupCompen reads those same keys, so it depends on PhotoBledSupToMarkInfo having run for that
 * table. It moves the Z, exposure Y and camera X axes, extracts each mark, and writes the result
 * back onto the stored marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zennenex.CalibrationLib.BLedLocationCalibration;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product;
using Zennenex.Product.Configuration;

namespace Zennenex.Services.Alignment{
    public partial class AlignmentService : ServiceBase
    {
        //
        // 摘要:
        //     对位辅位一个的情况
        //
        // 参数:
        //   BledCount:辅位的个数
        public void PhotoBledSupToMarkInfo(List<BledLocationCalibrationResult> list, ITableConfiguration table, int BledCount)
        {
            // Stays empty when BledCount is neither 2 nor 3, so BledSupCompen later sees fewer
            // than two marks and returns null.
            List<RuntimeMarkInfo> tempMarkInfo = new List<RuntimeMarkInfo>();
            try
            {
                if (BledCount == 2)
                {
                    // The table name is checked by substring, so a table whose name contains 左
                    // fails at once when the left camera is disabled. The thrown exception is
                    // handled by the catch below, which raises alarm 7122.
                    if (table.Name.Contains("左") && !table.CoordAlgnmentLeft.Enable)
                    {
                        throw new Exception("左相机被禁用，左平台无法bled补偿");
                    }
                    if (table.Name.Contains("右") && !table.CoordAlgnmentRight.Enable)
                    {
                        throw new Exception("右相机被禁用，右平台无法bled补偿");
                    }
                    //数据进行处理的结果
                    List<BledLocationCalibrationResult> resulttype = new List<BledLocationCalibrationResult>();
                    List<BledLocationCalibrationResult> listleft = null;
                    List<BledLocationCalibrationResult> listright = null;
                    //左相机没使用
                    if (!table.CoordAlgnmentLeft.Enable)
                    {
                        // With only the right camera enabled, results are matched to it by exact
                        // coordinate name. Sorting by X and taking first and last gives the
                        // extreme marks: X values 10, 50, 90 yield 10 and 90. With one match, both
                        // entries are the same result.
                        listright = list.Where(m => m.CoordName == table.CoordAlgnmentRight.Name).ToList();
                        var ordersbyright = listright.OrderBy(c => c.bledSupLocation.X);
                        resulttype.Add(ordersbyright.FirstOrDefault());
                        resulttype.Add(ordersbyright.LastOrDefault());
                    }
                    else if (!table.CoordAlgnmentRight.Enable)
                    {
                        // Mirrors the right-only case, using the left camera's coordinate name.
                        listleft = list.Where(m => m.CoordName == table.CoordAlgnmentLeft.Name).ToList();
                        var ordersbyleft = listleft.OrderBy(c => c.bledSupLocation.X);
                        resulttype.Add(ordersbyleft.FirstOrDefault());
                        resulttype.Add(ordersbyleft.LastOrDefault());
                    }
                    else
                    {
                        // With both cameras enabled, results are split by a substring of CoordName
                        // rather than by exact name. The smallest X on the left side and the
                        // largest X on the right side are kept.
                        listleft = list.Where(m => m.CoordName.Contains("对位左")).ToList();
                        listright = list.Where(m => m.CoordName.Contains("对位右")).ToList();
                        var ordersbyleft = listleft.OrderBy(c => c.bledSupLocation.X);
                        var ordersbyright = listright.OrderBy(c => c.bledSupLocation.X);
                        resulttype.Add(ordersbyleft.FirstOrDefault());
                        resulttype.Add(ordersbyright.LastOrDefault());

                    }
                    // Width and height both take the BLED diameter. The light type comes from the
                    // first result of the whole input list, not from the chosen result. If a
                    // filter matched nothing, resulttype holds null and this dereference throws
                    // into the catch.
                    var markinfo1 = new RuntimeMarkInfo(new EntityMarkInfo() {Width = resulttype[0].bledDiameter, Height = resulttype[0].bledDiameter, Name = resulttype[0].BLedName }, 
                        resulttype[0].bledSupLocation, list.FirstOrDefault().LightType);
                    // The first mark goes to the left camera when it is enabled and the second to
                    // the right. With one camera, both marks share the same coordinate, which
                    // BledSupCompen detects by comparing Coordinate.
                    markinfo1.Coordinate = table.CoordAlgnmentLeft.Enable ? table.CoordAlgnmentLeft : table.CoordAlgnmentRight;
                    tempMarkInfo.Add(markinfo1);
                    var markinfo2 = new RuntimeMarkInfo(new EntityMarkInfo() { Width = resulttype[1].bledDiameter, Height = resulttype[1].bledDiameter, Name = resulttype[1].BLedName },
                        resulttype[1].bledSupLocation, list.FirstOrDefault().LightType);
                    //放入右相机
                    markinfo2.Coordinate = table.CoordAlgnmentRight.Enable ? table.CoordAlgnmentRight : table.CoordAlgnmentLeft;
                    tempMarkInfo.Add(markinfo2);
                }
                else if (BledCount == 3)
                {
                    if (table.Name.Contains("左") && !table.CoordAlgnmentLeft.Enable)
                    {
                        throw new Exception("左相机被禁用，左平台无法bled补偿");
                    }
                    if (table.Name.Contains("右") && !table.CoordAlgnmentRight.Enable)
                    {
                        throw new Exception("右相机被禁用，右平台无法bled补偿");
                    }
                    //数据进行处理的结果
                    List<BledLocationCalibrationResult> resulttype = new List<BledLocationCalibrationResult>();
                    List<BledLocationCalibrationResult> listleft = null;
                    List<BledLocationCalibrationResult> listright = null;
                    //左相机没使用
                    if (!table.CoordAlgnmentLeft.Enable)
                    {
                        listright = list.Where(m => m.CoordName == table.CoordAlgnmentRight.Name).ToList();
                        // The later OrderByDescending replaces X as the primary key, and the
                        // stable sort leaves X only as a tie-breaker. For (X,Y) = (5,10), (1,10),
                        // (3,20), the order becomes (3,20), (1,10), (5,10). Fewer than three
                        // matches makes the index access throw into the catch.
                        var ordersbyright = listright.OrderBy(c => c.bledSupLocation.X).OrderByDescending(c => c.bledSupLocation.Y).ToList();
                        resulttype.Add(ordersbyright.FirstOrDefault());
                        resulttype.Add(ordersbyright[1]);
                        resulttype.Add(ordersbyright[2]);
                    }
                    else if (!table.CoordAlgnmentRight.Enable)
                    {
                        listleft = list.Where(m => m.CoordName == table.CoordAlgnmentLeft.Name).ToList();
                        var ordersbyleft = listleft.OrderBy(c => c.bledSupLocation.X).OrderByDescending(c => c.bledSupLocation.Y).ToList();
                        resulttype.Add(ordersbyleft.FirstOrDefault());
                        resulttype.Add(ordersbyleft[1]);
                        resulttype.Add(ordersbyleft[2]);
                    }
                    else
                    {
                        listleft = list.Where(m => m.CoordName == table.CoordAlgnmentLeft.Name).ToList();
                        listright = list.Where(m => m.CoordName == table.CoordAlgnmentRight.Name).ToList();
                        // The first left mark is the one with the highest Y. After it is removed,
                        // the second is the remaining left result with the smallest X, and the
                        // third is the right result with the largest X.
                        var ordersByleft = listleft.OrderByDescending(c => c.bledSupLocation.Y).ToList();
                        var ordersByRight = listright.OrderBy(c => c.bledSupLocation.X);
                        //左边取两个，右边取一个
                        resulttype.Add(ordersByleft.FirstOrDefault());
                        // Removing the highest-Y entry first keeps the X pick at the next step
                        // from choosing the same result again.
                        ordersByleft.RemoveAt(0);
                        var leftRestByX = ordersByleft.OrderBy(c => c.bledSupLocation.X);
                        resulttype.Add(leftRestByX.FirstOrDefault());
                        resulttype.Add(ordersByRight.LastOrDefault());

                    }
                    var markinfo1 = new RuntimeMarkInfo(new EntityMarkInfo() { Width = resulttype[0].bledDiameter, Height = resulttype[0].bledDiameter, Name = resulttype[0].BLedName },
                        resulttype[0].bledSupLocation, list.FirstOrDefault().LightType);
                    // The first two marks go to the left camera when it is enabled and the third
                    // to the right. With a single camera, all three share one coordinate.
                    markinfo1.Coordinate = table.CoordAlgnmentLeft.Enable ? table.CoordAlgnmentLeft : table.CoordAlgnmentRight;
                    tempMarkInfo.Add(markinfo1);
                    var markinfo2 = new RuntimeMarkInfo(new EntityMarkInfo() { Width = resulttype[1].bledDiameter, Height = resulttype[1].bledDiameter, Name = resulttype[1].BLedName },
                       resulttype[1].bledSupLocation, list.FirstOrDefault().LightType);
                    markinfo2.Coordinate = table.CoordAlgnmentLeft.Enable ? table.CoordAlgnmentLeft : table.CoordAlgnmentRight;
                    tempMarkInfo.Add(markinfo2);
                    var markinfo3 = new RuntimeMarkInfo(new EntityMarkInfo() { Width = resulttype[2].bledDiameter, Height = resulttype[2].bledDiameter, Name = resulttype[2].BLedName },
                         resulttype[2].bledSupLocation, list.FirstOrDefault().LightType);
                    markinfo3.Coordinate = table.CoordAlgnmentRight.Enable ? table.CoordAlgnmentRight : table.CoordAlgnmentLeft;
                    tempMarkInfo.Add(markinfo3);
                }

            }
            catch (Exception ex)
            {
                // The exception message is appended to the alarm text, and the error is logged
                // under the table name.
                RaiseAlarm(7122, "请检查bled位置标定参数是否正确" + ex.Message);
                Error(table.Name, "Process bleds error", ex);
                // A failed preparation keeps no partial marks, so no compensation runs on them.
                tempMarkInfo.Clear();
            }
            // These context values are written even when an exception was caught, so a failed
            // preparation still leaves NeedPhotoBledSup true, with an empty mark list.
            ZennenexContext.Set<bool>(table.Name, "NeedPhotoBledSup", true);
            // The focus height of the first calibration result is used for every mark (0 with no
            // results).
            ZennenexContext.Set<double>(table.Name, "PhotoBledSupFocus", list.FirstOrDefault()?.ZFocus ?? 0);
            ZennenexContext.Set<List<RuntimeMarkInfo>>(table.Name, "BledSupMark", tempMarkInfo);
        }
        /// <summary>
        /// 对位用的bled进行实时补偿
        /// </summary>
        public List<RuntimeMarkInfo> BledSupCompen(List<BledLocationCalibrationResult> list, ITableConfiguration table)
        {
            // Serializes compensation runs, so two calls cannot drive the shared axes or update
            // the stored marks at the same time.
            lock (_bledSupLock)
            {
                var markgroup = ZennenexContext.Get<List<RuntimeMarkInfo>>(table.Name, "BledSupMark");
                // Fewer than two prepared marks means no motion and no compensation, and the
                // caller receives null.
                if (markgroup.Count < 2)
                {
                    return null;
                }
                if (markgroup.Count == 2)
                {
                    var focus = ZennenexContext.Get<double>(table.Name, "PhotoBledSupFocus");
                    // The Z move to the stored focus is started but not waited on here.
                    table.CoordExpose.BeginMove(AxisType.Z, focus);
                    // In the two-mark case, both marks are imaged at the first mark's Y, and the
                    // exposure Y is not moved again for the second mark.
                    var cPosY1 = markgroup[0].IdealWorldPosition.Y;
                    // The same coordinate on both marks means only one camera is in use. The other
                    // camera's X axis is first sent to a fixed position (900 for the right, 200
                    // for the left) and waited on.
                    if (markgroup[0].Coordinate == markgroup[1].Coordinate)
                    {
                        // Axis objects are compared to find which camera the shared coordinate
                        // belongs to.
                        if (markgroup[0].Coordinate.X == table.CoordAlgnmentLeft.X)
                        {
                            table.CoordAlgnmentRight.X.BeginMoveTo(900).WaitDone();
                        }
                        else
                        {
                            table.CoordAlgnmentLeft.X.BeginMoveTo(200).WaitDone();
                        }
                        // The Y move and the first mark's X move run together. The second X move
                        // happens only after the first mark is extracted, because one camera
                        // serves both marks.
                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, cPosY1).WaitDone(); },
                            () => { markgroup[0].Coordinate.BeginMove(AxisType.X, markgroup[0].IdealWorldPosition.X).WaitDone(); });
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[0]);
                        markgroup[1].Coordinate.BeginMove(AxisType.X, markgroup[1].IdealWorldPosition.X).WaitDone();
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[1]);
                    }
                    else
                    {
                        // With two cameras, the Y move and both X moves run together, and then
                        // both marks are extracted in parallel.
                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, cPosY1).WaitDone(); },
                            () => { markgroup[0].Coordinate.BeginMove(AxisType.X, markgroup[0].IdealWorldPosition.X).WaitDone(); },
                             () => { markgroup[1].Coordinate.BeginMove(AxisType.X, markgroup[1].IdealWorldPosition.X).WaitDone(); });
                        Parallel.Invoke(() => { AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[0]); },
                            () => { AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[1]); });
                    }
                }
                else if (markgroup.Count == 3)
                {
                    var focus = ZennenexContext.Get<double>(table.Name, "PhotoBledSupFocus");
                    table.CoordExpose.BeginMove(AxisType.Z, focus);
                    // In the three-mark case, marks 1 and 2 share a coordinate only when a single
                    // camera holds all of them.
                    if (markgroup[1].Coordinate == markgroup[2].Coordinate)
                    {
                        if (markgroup[1].Coordinate.X == table.CoordAlgnmentLeft.X)
                        {
                            //右移动
                            table.CoordAlgnmentRight.X.BeginMoveTo(900d).WaitDone(5000);
                        }
                        else
                        {
                            //左移动
                            table.CoordAlgnmentLeft.X.BeginMoveTo(200d).WaitDone(5000);
                        }
                        // Each of the first two marks is visited at its own Y. Mark 2 is imaged at
                        // mark 1's Y after only an X move.
                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, markgroup[0].IdealWorldPosition.Y).WaitDone(5000); },
                            () => { markgroup[0].Coordinate.BeginMove(AxisType.X, markgroup[0].IdealWorldPosition.X).WaitDone(5000); });
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[0]);

                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, markgroup[1].IdealWorldPosition.Y).WaitDone(5000); },
                            () => { markgroup[0].Coordinate.BeginMove(AxisType.X, markgroup[1].IdealWorldPosition.X).WaitDone(5000); });
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[1]);
                        markgroup[2].Coordinate.BeginMove(AxisType.X, markgroup[2].IdealWorldPosition.X).WaitDone(5000);
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[2]);
                    }
                    else
                    {
                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, markgroup[0].IdealWorldPosition.Y).WaitDone(5000); },
                            () =>
                            {
                                // Before the first mark's camera moves, the right X axis is pushed
                                // out if it sits below mark 0's X plus AxesDistance. For example,
                                // with X 300 and AxesDistance 150, a right axis at 400 is moved to
                                // 450, and one at 500 stays put.
                                if (table.CoordAlgnmentRight.X.GetPosition(PositionType.Raw) < (markgroup[0].IdealWorldPosition.X + AlignmentConfiguration.Instance.AxesDistance))
                                {
                                    table.CoordAlgnmentRight.X.BeginMoveTo(markgroup[0].IdealWorldPosition.X + AlignmentConfiguration.Instance.AxesDistance).WaitDone(5000);
                                }
                                markgroup[0].Coordinate.BeginMove(AxisType.X, markgroup[0].IdealWorldPosition.X).WaitDone(5000);
                            });
                        // Mark 0 is extracted alone. Marks 1 and 2 are then both imaged at mark
                        // 1's Y after one combined move.
                        AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[0]);
                        Parallel.Invoke(
                            () => { table.CoordExpose.BeginMove(AxisType.Y, markgroup[1].IdealWorldPosition.Y).WaitDone(5000); },
                            () => { markgroup[1].Coordinate.BeginMove(AxisType.X, markgroup[1].IdealWorldPosition.X).WaitDone(5000); },
                            () => { markgroup[2].Coordinate.BeginMove(AxisType.X, markgroup[2].IdealWorldPosition.X).WaitDone(5000); });
                        Parallel.Invoke(
                       () => { AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[1]); },
                       () => { AlignmentService.Instance.ExtractorBledSupMarkInfo(table, markgroup[2]); });
                    }
                }

                // Runs for both the two-mark and three-mark paths after all extractions have
                // finished, and returns the same list instance that is held in the context.
                foreach (var item in markgroup)
                {
                    // The measured compensation is stored on each mark, which is also the instance
                    // held in ZennenexContext, so later readers of BledSupMark see these values.
                    item.BledRealCompen = item.GetMarkBledSup(table);
                    // Logs each mark's computed compensation under the table name.
                    Dump(table.Name, "Bled- {0}-辅位补偿为-{1}", item.MarkInfo.Name, item.BledRealCompen);
                }
                return markgroup;
            }
        }
    }
}

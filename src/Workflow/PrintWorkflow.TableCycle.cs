/*
 * Drives one exposure table through a complete print cycle. The cycle opens and closes the door,
 * loads layer data and CAM graphics, checks the devices, captures and fits alignment marks,
 * applies scale compensation, exposes the strips with the lasers on, and returns the table to its
 * load position. Slow operations start as background handles, and later steps pick up their
 * results from ZennenexContext. Two tables coordinate through lock(this) and the PrintProecess
 * values they publish: a table enters alignment or exposure only while no other enabled table
 * shows that phase. Errors inside a step are caught on each pass and the loop keeps running. When
 * the loop ends, the table is parked and print status is cleared once no other table runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Database;
using Zennenex.Entities;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Core;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Thread;
using Zennenex.Kernal.Utity;
using Zennenex.Plugin.Common.Plugins.Camera;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Door;
using Zennenex.Plugin.Common.Plugins.Electrolic.Lighting;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Plugin.Common.Plugins.Laser.Led;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.ProduceInfo;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.Alignment;
using Zennenex.Services.Coordinates;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;
using Zennenex.Services.Resources;

namespace Zennenex.Services.Workflow
{
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Runs one table's exposure cycle as a string-keyed state machine. Each pass of the loop
        /// runs one step, and the step sets table.Step to the next one. Steps that must wait for a
        /// shared resource leave Step unchanged, so they are simply re-entered on the next pass.
        /// Handles and results move between steps through ZennenexContext, keyed by table.Name, so
        /// that two tables can run this method at the same time without sharing entries.
        /// </summary>
        public void TableStartByCase(ITableConfiguration table)
        {
            // Clearing boolStop here matters at 退出. The online OK/NG report is only sent while
            // boolStop is false, so a stop flag left over from an earlier run must not carry into
            // this one.
            table.boolStop = false;
            // There are two stopwatches. table.stopWatch times the whole cycle and feeds every
            // ProcessStatus call in seconds, so 12345 ms becomes 12.345. table.CT is the cycle
            // time given to TableCTUpdate and is restarted at 启动. Both are set to null after the
            // loop.
            table.stopWatch = Stopwatch.StartNew();
            table.CT = Stopwatch.StartNew();

            // The first round starts on the configured first side. 曝光结束 flips CurrentLayserSide
            // for double-sided work, so later rounds alternate sides without leaving this method.
            table.CurrentLayserSide = table.FirstLayerSide;
            // regionMarks and matrixRealInFixedMeasure live outside the loop, so they survive
            // between steps and between rounds. regionMarks is replaced in 检查对位 or 靶点分组.
            // matrixRealInFixedMeasure is only added to, in 应用对位结果, and is handed to RecordJobInfo
            // at 曝光结束.
            IDictionary<RectD, List<RuntimeMarkInfo>> regionMarks = new Dictionary<RectD, List<RuntimeMarkInfo>>();
            List<Matrix> matrixRealInFixedMeasure = new List<Matrix>();
            // Set when the copy count is reached, so the loop ends at 结束 after the exit step.
            var copiesReached = false;
            //log了本次运行的各个程序的耗时信息
            var stopWatch = new Stopwatch();
            // dicSeqTime maps a segment label to a time span. It is filled through UpdateSeqTime
            // together with the local stopWatch. 开始 clears it and restarts the stopwatch, and 结束
            // writes every entry into one log line.
            var dicSeqTime = new Dictionary<string, TimeSpan>();
            // tables is a deferred LINQ query, so each use reads TableManager again and sees the
            // current Enable flags. It includes this table, which is why the wait steps filter it
            // out by Name.
            var tables = TableManager.Instance.Tables.Where(t => t.Enable);
            table.boolChangeStartOrEnd = false;
            // A new call always begins at 开始, whatever step an earlier run stopped in. waitHandle
            // stays reset while the loop runs and is only set again after the loop has ended.
            table.Step = "开始";
            table.IsRunning = true;
            table.waitHandle.Reset();
            // FirstRound stays true until the first 曝光结束. While it is true, 移动Y曝光初始位 ignores the
            // cached scan-start Y.
            table.FirstRound = true;
            // IsWhileContinue ends the loop. IsIfContinue only pauses it: a false value skips the
            // step but still sleeps 2 ms and polls again. Both are read on every pass, so other
            // code can change them while this method runs.
            while (table.IsWhileContinue)
            {
                if (table.IsIfContinue)
                {
                    // The try covers one step per pass. OperationCanceledException sends the table
                    // to 取消曝光. The other handlers leave Step at whatever value it held when the
                    // exception was thrown, so the next pass runs that step again.
                    try
                    {
                        switch (table.Step)
                        {
                            case "开始":
                                // Only offline: if the exposure Y axis does not report
                                // boolGrating, GratingNotReady is called before the cycle goes on.
                                // Online mode skips this check.
                                if (!OnlineConfiguration.Instance.OnlineMode)
                                {
                                    var motion = PluginHelper.QueryPlugin<IMotionController>();
                                    if (!motion.boolGrating(table.CoordExpose.Y.ID))
                                        GratingNotReady();
                                }

                                // These are per-round resets of the cycle stopwatch, the start
                                // time, the segment timer and the timing table. They are needed
                                // because 开始 is entered again after every 结束 without leaving the
                                // method.
                                table.stopWatch.Reset();
                                table.stopWatch.Start();
                                table.StartTime = DateTime.Now.ToString();
                                stopWatch.Restart();
                                dicSeqTime.Clear();
                                table.PrintProecess = PrintProecess.PrepareLoad;
                                LayerSideTrigger(table);
                                ProcessStatus(0, 0, table, PrintProecess.PrepareLoad);
                                table.MachineStatus = MachineStatus.Normal;
                                table.Step = "开安全门";
                                break;

                            case "开安全门":
                                #region 开安全门
                                // The door opens so a board can be loaded. 关安全门 closes it once 启动
                                // is reached, and 退出 and the code after the loop open it again.
                                OpenDoor(table, true);
                                table.Step = "等待启动";
                                #endregion
                                break;
                            case "等待启动":
                                #region 启动
                                // In Once and RunMultipleCardAndStop modes, and in Produce mode
                                // online, Step stays here until set from outside this method.
                                if (SystemConfiguration.Instance.RunMode == RunMode.Once || SystemConfiguration.Instance.RunMode == RunMode.RunMultipleCardAndStop || (SystemConfiguration.Instance.RunMode == RunMode.Produce && OnlineConfiguration.Instance.OnlineMode))
                                {
                                    break;
                                }
                                // LoopContinuisly starts by itself after Boardtime seconds; a
                                // Boardtime of 2.5 sleeps 2500 ms. Any other mode that gets this
                                // far, such as Produce while offline, goes straight to 启动.
                                if (SystemConfiguration.Instance.RunMode == RunMode.LoopContinuisly)
                                {
                                    System.Threading.Thread.Sleep((Int32)(SystemConfiguration.Instance.Boardtime * 1000));
                                }
                                table.Step = "启动";
                                #endregion
                                break;

                            case "启动":
                                #region 启动
                                // CT is reset, reported through TableCTUpdate and restarted, so
                                // the cycle time counts from the start signal rather than from
                                // board loading.
                                table.CT.Reset();
                                TableCTUpdate(table);
                                table.CT.Restart();
                                UpdateSeqTime(dicSeqTime, "开始到启动", stopWatch);
                                (ZennenexContext.Get<ZennenexHandle>("openDoorHandle"))?.WaitDone(-1);
                                table.Step = "关安全门";
                                #endregion
                                break;

                            case "关安全门":
                                #region 关安全门
                                OpenDoor(table, false);

                                // With the door closed, the grating flags on both exposure axes
                                // are turned off for the cycle. 退出 and the code after the loop
                                // turn them back on.
                                table.CoordExpose.X.ActiveSaftyGrating = false;
                                table.CoordExpose.Y.ActiveSaftyGrating = false;
                                table.Step = "检查层信息";
                                #endregion
                                break;
                            case "检查层信息":
                                #region 检查层信息
                                UpdateSeqTime(dicSeqTime, "启动到检查层信息", stopWatch);
                                // Status moves to Load and Printing only after the start signal
                                // and the door close.
                                table.PrintProecess = PrintProecess.Load;
                                table.MachineStatus = MachineStatus.Printing;
                                // PCS jobs on the outer side need the inner-side marks. Online
                                // with the upper PLC, they come from this table's
                                // 'UpinnerAjobmark' entry; otherwise from LoadMarks, keeping marks
                                // whose name contains the table name. Every layer-side key is
                                // mapped to that same mark set.
                                if (JobProviderService.Instance.CurrentJob.JobType == JobType.PCS && table.CurrentLayserSide == LayerSide.Outer)
                                {
                                    if (OnlineConfiguration.Instance.OnlineMode && PluginHelper.QueryPlugins<IPlcController>().FirstOrDefault().PlcLocation == PlcLocation.Up)
                                    {
                                        JobProviderService.Instance.Marks[table] = JobProviderService.Instance.Layers.ToDictionary(c => c.Key, c =>
                                        {
                                            return ZennenexContext.Get<IEnumerable<EntityMarkInfo>>(table.Name, "UpinnerAjobmark");
                                        });
                                    }
                                    else
                                    {
                                        JobProviderService.Instance.Marks[table] = JobProviderService.Instance.Layers.ToDictionary(c => c.Key, c =>
                                        {
                                            return JobProviderService.Instance.LoadMarks().Where(p => p.Name.Contains(table.Name));
                                        });
                                    }
                                    // At least two marks are needed on the current side; a null
                                    // set or a single mark warns and cancels the round. Other job
                                    // types and inner-side PCS skip this check.
                                    if (JobProviderService.Instance.Marks[table][table.CurrentLayserSide] == null || JobProviderService.Instance.Marks[table][table.CurrentLayserSide].Count() < 2)
                                    {
                                        MessWaitConfirm(table, "警告", "内层不存在必须的靶点", false);
                                        table.Step = "取消曝光";
                                        break;
                                    }
                                }

                                CheckAndPrepareLayerData(table, table.CurrentLayserSide);
                                table.Step = "上下文初始化";
                                #endregion
                                break;
                            case "上下文初始化":
                                #region 上下文初始化
                                // The context is initialized under job_layer_table. For example,
                                // job 'A', layer 'L1' and table 'T1' give 'A_L1_T1'.
                                ZennenexContext.Initialize(String.Format("{0}_{1}_{2}",
                                    JobProviderService.Instance.CurrentJob.Name,
                                    JobProviderService.Instance.Layers[table.CurrentLayserSide].Name,
                                    table.Name), table.Name);
                                ZennenexContext.InitializeProduceCapacity();
                                table.Step = "生成光补文件";
                                #endregion
                                break;
                            case "生成光补文件":
                                {
                                    UpdateSeqTime(dicSeqTime, "上下文初始化到生成光补文件", stopWatch);

                                    // The CAM graphics load starts in the background here and is
                                    // only collected in 栅格条带 through 'loadCamHandle', so it
                                    // overlaps device checks, alignment and motion. 退出 disposes
                                    // the provider again through the same handle.
                                    var handleLoadCam = ZennenexHandle<ICamProvider>.StartNew(() =>
                                    {
                                        var geom = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[table.CurrentLayserSide]];
                                        var dlpController = PluginHelper.QueryPlugin<IDlpController>();
                                        // All() is true when every DLP reports firmware 4 or
                                        // higher, and also when Dlps is empty. In that case the
                                        // raw ObjFilePath is loaded and 栅格条带 passes
                                        // ResistCompensate / 1000 to the boards. Otherwise a
                                        // compensated file is chosen here and the boards get 0.
                                        var firmwareAtLeast4 = dlpController.Dlps.All(dlp => dlp.GetFirewareVersion() >= 4);
                                        string cam = null;
                                        if (firmwareAtLeast4)
                                        {
                                            Info(table.Name, "板卡版本大于4,将会将采用下位机光补功能!");
                                            cam = geom.ObjFilePath;
                                            if (cam == null)
                                            {
                                                MessageBox.Show("图形解析文件丢失", "警告", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                                throw new Exception("图形解析文件丢失");
                                            }
                                        }
                                        else
                                        {
                                            Info(table.Name, "板卡版本小于4,将会将采用上位机光补功能!");
                                            var resistPolarity = (Int32)JobProviderService.Instance.CurrentJob.ResistPolarity;
                                            var graphPolarity = (Int32)JobProviderService.Instance.Layers[table.CurrentLayserSide].GraphPolarity;
                                            // The sign depends on the XOR of the two polarity
                                            // integers. For example, 1 ^ 0 = 1 is above zero and
                                            // gives -1, while 1 ^ 1 = 0 gives +1.
                                            // GetTargetFilePath then receives ResistCompensate
                                            // times that sign, so a ResistCompensate of 5 asks for
                                            // -5 or 5.
                                            var compensateSign = (resistPolarity ^ graphPolarity) > 0 ? -1 : 1;
                                            cam = geom.GetTargetFilePath(JobProviderService.Instance.CurrentJob.ResistCompensate * compensateSign);
                                            if (cam == null)
                                            {
                                                MessageBox.Show("图形解析文件丢失", "警告", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                                throw new Exception("图形解析文件丢失");
                                            }
                                        }
                                        Info(table.Name, "CAM:{0}", cam);
                                        // The returned ICamProvider becomes the handle's Result,
                                        // which ProcessStrips uses in 栅格条带.
                                        return ZennenexCamPool.LoadCamData(cam);
                                    });
                                    // The handle is stored under this table's name, so two tables
                                    // loading CAM data keep separate handles.
                                    ZennenexContext.Set(table.Name, "loadCamHandle", handleLoadCam);
                                    table.Step = "设备自检";
                                }
                                break;

                            case "记录环境信息":
                                {
                                    var dumpEnvironmentHandle = ZennenexHandle.StartNew(() =>
                                    {
                                        var sensors = PluginHelper.QueryPlugins<ISensorController>().Where(c => c.Initialized).SelectMany(c => c.Sensors).OrderByDescending(c => c.Name).ToList();
                                        Dump(table.Name, sensors.Aggregate("记录环境信息:\r\n", (b, s) => b + string.Format("Sensor Name:{0},Type:{1},Value:{2:F4}\r\n", s.Name, s.SensorType.GetDescription(), s.Refresh())).TrimEnd('\r', '\n'));
                                    }, "dump enviroment task");
                                    ZennenexContext.Set(table.Name, "dumpEnviromentHandle", dumpEnvironmentHandle);
                                    table.Step = "设备自检";
                                }
                                break;

                            case "设备自检":
                                {
                                    UpdateSeqTime(dicSeqTime, "检查层信息到自检", stopWatch);
                                    var deviceCheckHandle = ZennenexHandle.StartNew(
                                        () =>
                                        {
                                            // The lock object comes from ZennenexContext with no
                                            // table key, so DeviceCheck never runs for two tables
                                            // at once. The handle is awaited in 计算默认矩阵, after
                                            // vacuum and basic info have run in between.
                                            lock (ZennenexContext.lockDeviceCheck)
                                            {
                                                DeviceCheck(table);
                                            }
                                        });
                                    ZennenexContext.Set(table.Name, "deviceCheckHandle", deviceCheckHandle);
                                    table.Step = "开真空";
                                }
                                break;

                            case "开真空":
                                // Vacuum is switched on only when ValveAuto is set, for both
                                // vacuum channels of this table, on the first switch controller
                                // found. With no controller, the ?. calls do nothing. 退出 switches
                                // the vacuum off under the same setting.
                                if (JudgeConfiguration.Instance.ValveAuto)
                                {
                                    var switchController = PluginHelper.QueryPlugins<ISwitchController>().FirstOrDefault();
                                    switchController?.OpenSwitch(SwitchType.Vacuum, table.Name, true);
                                    switchController?.OpenSwitch(SwitchType.Vacuum2, table.Name, true);
                                }
                                table.Step = "记录基本信息";
                                break;

                            case "记录基本信息":
                                #region 记录基本信息
                                DumpInfo(table.Name, table.CurrentLayserSide);
                                table.Step = "计算默认矩阵";
                                #endregion
                                break;
                            case "计算默认矩阵":
                                #region 计算默认矩阵
                                // Default camera-to-world matrices are computed before the device
                                // check is awaited. The step then blocks with no timeout until
                                // DeviceCheck is done, so 内层靶点计算 and every later step run only
                                // after the check.
                                CalculateDefaultCam2WorldMatrices(table);
                                ZennenexContext.Get<ZennenexHandle>(table.Name, "deviceCheckHandle")?.WaitDone(-1);
                                table.Step = "内层靶点计算";
                                #endregion
                                break;
                            case "内层靶点计算":
                                {
                                    BledDoInnerMark[] bleds = null;
                                    // DoInnerASideMarking may fill bleds through ref. The array,
                                    // possibly null, is stored and later passed to
                                    // InnerASideOpenBled when the lasers open in 条带打印.
                                    DoInnerASideMarking(table, ref bleds);
                                    ZennenexContext.Set(table.Name, "bledDoInners", bleds);
                                    table.Step = "移动到对位焦面";
                                }
                                break;
                            case "移动到对位焦面":
                                // The job is saved before the move. The Z target is the alignment
                                // focus plane minus board thickness: FocusPlaneAligment 10 and
                                // FormatThickness 1.6 give a posToZ of 8.4. The target must lie
                                // within the Z limits of both alignment coordinates; otherwise a
                                // warning is shown and the round is cancelled.
                                DBHelper.JobSystem.Update(JobProviderService.Instance.CurrentJob);
                                Double loadHeight = JobProviderService.Instance.CurrentJob.FormatThickness;
                                Double posToZ = table.FocusPlaneAligment - loadHeight;
                                if (posToZ > table.CoordAlgnmentLeft.Z.PositiveLimit || posToZ > table.CoordAlgnmentRight.Z.PositiveLimit || posToZ < table.CoordAlgnmentLeft.Z.NegativeLimit || posToZ < table.CoordAlgnmentRight.Z.NegativeLimit)
                                {
                                    MessageBox.Show("请检查板厚是否符合要求！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    Info(table.Name, "移动的距离超出Z轴上下限位的范围！");
                                    table.Step = "取消曝光";
                                    break;
                                }
                                // The log line carries the focus plane, the thickness and the
                                // resulting target through the resource format string.
                                Info(table.Name, RX.GetString("ZENNENEX_ALIGMENT_PLANE_INFO"), table.FocusPlaneAligment, loadHeight, posToZ);
                                //对位焦面添加软限位检查
                                ZennenexContext.Set(table.Name, "moveZHandle", table.CoordExpose.BeginMove(AxisType.Z, posToZ));
                                table.Step = "检查对位";
                                break;
                            case "检查对位":
                                {
                                    var closeDoorHandle = ZennenexContext.Get<ZennenexHandle>(table.Name, "closeDoorHandle");
                                    closeDoorHandle?.WaitDone(-1);
                                    // Without alignment, or for inner-side PCS, no marks are
                                    // photographed. The region transforms come from
                                    // RegionAlignmentWorkingWithoutAlignmentWithPart, which also
                                    // fills regionMarks, and the cycle jumps to 应用对位结果, skipping
                                    // grouping, photos and mark filtering. With alignment, a
                                    // movable exposure X1 goes to the locator X instead of the
                                    // exposure base X. Both paths store the move as
                                    // 'MoveExposure_X1', which is awaited in 移动X曝光初始位.
                                    if (!JobProviderService.Instance.NeedAlignment || JobProviderService.Instance.CurrentJob.JobType == JobType.PCS && table.CurrentLayserSide == LayerSide.Inner)
                                    {
                                        var transforms = AlignmentService.Instance.RegionAlignmentWorkingWithoutAlignmentWithPart(table, out regionMarks);
                                        ZennenexContext.Set(table.Name, "regionAlingmentTransform", transforms);

                                        if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Movable)
                                            ZennenexContext.Set(table.Name, "MoveExposure_X1", CoordinatePositionHelper.MoveExposure_X1(table, table.ExposureBaseAxisXPostion));
                                        table.Step = "应用对位结果";
                                        break;
                                    }
                                    else
                                    {
                                        if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Movable)
                                            ZennenexContext.Set(table.Name, "MoveExposure_X1", CoordinatePositionHelper.MoveExposure_X1(table, table.LocatorLocation.X));
                                    }
                                    table.Step = "靶点分组";
                                }
                                break;
                            case "靶点分组":
                                {
                                    ProcessStatus(10, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                    // GetRegionMarks returns the layer's marks keyed by region and
                                    // matrix. A null result fails the round; otherwise regionMarks
                                    // keeps the same lists keyed by region only. The result is
                                    // stored even when null, and 靶点筛选 and 计算对位结果 read it back.
                                    IDictionary<RegionMatrixTuple, List<RuntimeMarkInfo>> tupleMarks = AlignmentService.Instance.GetRegionMarks(table,
                                        JobProviderService.Instance.Layers[table.CurrentLayserSide]);
                                    if (tupleMarks == null)
                                    {
                                        table.Step = "失败";
                                    }
                                    else
                                    {
                                        regionMarks = tupleMarks.ToDictionary(kv => kv.Key.Region, kv => kv.Value);
                                        table.Step = "靶点分配坐标系";
                                    }

                                    ZennenexContext.Set(table.Name, "tupleMarks", tupleMarks);
                                }
                                break;
                            case "靶点分配坐标系":
                                // FlyMode first splits all marks into fly passes with
                                // FlyGroupMarks, then groups each pass, giving a list of passes
                                // that are each a list of groups. SelectMode groups all marks at
                                // once into a single list of groups.
                                if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.FlyMode)
                                {
                                    List<List<RuntimeMarkInfo>> flyMarks;
                                    flyMarks = AlignmentService.Instance.FlyGroupMarks(table, regionMarks.SelectMany(r => r.Value));
                                    List<List<List<RuntimeMarkInfo>>> groupedFlyMarks = new List<List<List<RuntimeMarkInfo>>>();
                                    foreach (var flyMark in flyMarks)
                                    {
                                        groupedFlyMarks.Add(AlignmentService.Instance.GroupMarks(table, flyMark));
                                    }
                                    ZennenexContext.Set(table.Name, "flyGroupedMarks", groupedFlyMarks);

                                }
                                else if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.SelectMode)
                                {
                                    var groupedMarks = AlignmentService.Instance.GroupMarks(table, regionMarks.SelectMany(r => r.Value));
                                    ZennenexContext.Set(table.Name, "groupedMarks", groupedMarks);
                                }
                                table.Step = "移动Y初对位位置";
                                break;
                            case "移动Y初对位位置":
                                {
                                    // In SelectMode, the Y axis of the first group's coordinate is
                                    // sent ahead to the mean alignment Y of that group's marks;
                                    // marks at Y 100 and 120 give 110. The handle is given up to
                                    // 20000 ms in 关闭相机.
                                    if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.SelectMode)
                                    {
                                        var groupedMarks = ZennenexContext.Get<List<List<RuntimeMarkInfo>>>(table.Name, "groupedMarks");
                                        var groupMarksAverageY = groupedMarks.FirstOrDefault().Average(ms =>
                                        {
                                            PointD wdPos = CoordinatePositionHelper.ConvertExposureToAlignment(table, ms.Coordinate, ms.IdealWorldPosition, double.NaN);
                                            return wdPos.Y;
                                        });
                                        var yhandle = groupedMarks.FirstOrDefault()[0].Coordinate.BeginMove(AxisType.Y, groupMarksAverageY);
                                        ZennenexContext.Set(table.Name, "AlignmentMoveYHandle", yhandle);
                                    }
                                }
                                table.Step = "等待平台对位结束";
                                break;
                            case "等待平台对位结束":
                                // Under lock(this), the test and the claim of Alignment happen
                                // together, so two tables on this PrintWorkflow cannot both pass.
                                // A table proceeds only when no other enabled table shows
                                // Alignment; otherwise Step stays put and the test repeats on the
                                // next pass. A table's PrintProecess leaves Alignment when this
                                // method later sets Print, Print_Done, Failed or Cancel.
                                lock (this)
                                {
                                    var ts = tables.Where(c => c.Name != table.Name);
                                    if (ts.Count() < 0 || ts.All(c => c.PrintProecess != PrintProecess.Alignment))
                                    {
                                        table.PrintProecess = PrintProecess.Alignment;
                                        table.Step = "移动X初对位位置";
                                    }
                                }
                                break;
                            case "移动X初对位位置":
                                {
                                    // With PLC-driven lighting and more than one table, the pulse
                                    // trigger is switched to the left alignment Y axis of the
                                    // first other table. The X target for the first group, or the
                                    // first fly pass, is then computed by moveX and stored as this
                                    // table's next move location.
                                    if (PluginHelper.QueryPlugins<ILightingController>().Where(c => c.Lightings != null && c.controllerType == ControllerType.PLC).Any() && TableManager.Instance.Tables.Count() > 1)
                                    {
                                        PluginHelper.QueryPlugin<IPulseTrigger>().SwitchPEG(TableManager.Instance.Tables.FirstOrDefault(c => c != table).CoordAlgnmentLeft.Y);
                                    }
                                    IDictionary<IAxis, Double> nextGo = new Dictionary<IAxis, double>();
                                    if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.SelectMode)
                                    {
                                        var groupedMark = ZennenexContext.Get<List<List<RuntimeMarkInfo>>>(table.Name, "groupedMarks");
                                        nextGo = AlignmentService.Instance.moveX(table, groupedMark.FirstOrDefault());
                                    }
                                    else if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.FlyMode)
                                    {
                                        var flyGroupedMarks = ZennenexContext.Get<List<List<List<RuntimeMarkInfo>>>>(table.Name, "flyGroupedMarks");
                                        nextGo = AlignmentService.Instance.moveX(table, flyGroupedMarks.FirstOrDefault());
                                    }
                                    ZennenexContext.SetNextMoveLocation(table.Name, "AlignmentCameraNextPos", nextGo);
                                }
                                table.Step = "关闭相机";
                                break;
                            case "关闭相机":
                                {
                                    // Cameras that are still snapping are stopped in parallel,
                                    // each given up to 2000 ms. The Y pre-move then gets up to
                                    // 20000 ms. CheckVacuum starts here, and its handle is awaited
                                    // at the start of 靶点拍照.
                                    PluginHelper.QueryPlugins<ICamera>().AsParallel().ForAll(c =>
                                    {
                                        if (c.Snapping)
                                        {
                                            c.StopSnap().WaitDone(2000);
                                        }
                                    });

                                    ZennenexContext.Get<ZennenexHandle>(table.Name, "AlignmentMoveYHandle")?.WaitDone(20000);

                                    ZennenexContext.Set(table.Name, "preMoveHandle", CheckVacuum(table));
                                    table.Step = "靶点拍照";
                                }
                                break;
                            case "靶点拍照":
                                {
                                    UpdateSeqTime(dicSeqTime, "自检到靶点拍照", stopWatch);

                                    ProcessStatus(20, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                    (ZennenexContext.Get<ZennenexHandle>(table.Name, "moveZHandle"))?.WaitDone(-1);
                                    (ZennenexContext.Get<ZennenexHandle>(table.Name, "preMoveHandle"))?.WaitDone(-1);

                                    // The waits above have no timeout. If Step changed from
                                    // outside this step in the meantime, the step stops here and
                                    // the next pass runs the new step.
                                    if (table.Step != "靶点拍照")
                                        break;
                                    (ZennenexContext.Get<ZennenexHandle>(table.Name, "move_x"))?.WaitDone(20000);
                                    table.AlignmentStartTime = DateTime.Now;
                                    try
                                    {
                                        // Only the top cameras of this table's alignment
                                        // coordinates are used, matched to the camera plugins by
                                        // name.
                                        var cameraNames = CoorManager.Instance.Coordinates.Where(p => p.CoordinateType == CoordinateType.Alignment && p.PlatformName == table.Name)
                                            .Select(c => c.TopCamera.Name);
                                        var cameras = PluginHelper.QueryPlugins<ICamera>().AsParallel().Where(c => cameraNames.Contains(c.Name)).ToList();

                                        if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.SelectMode)
                                        {
                                            var groupedMarks = ZennenexContext.Get<List<List<RuntimeMarkInfo>>>(table.Name, "groupedMarks");
                                            int index = 0;
                                            // In SelectMode triggering is off and groups are
                                            // handled one by one: Y moves to the group's mean
                                            // alignment Y, and FindMark receives the marks with
                                            // that move handle. A Step change during FindMark ends
                                            // the loop. Progress rises from 20 by 70 / group count
                                            // per group using integer division, so 3 groups report
                                            // 43, 66 and 89.
                                            cameras.ForEach(ccd => ccd.TriggerMode = false);

                                            foreach (var markInfos in groupedMarks)
                                            {
                                                double findTargetAverageY = markInfos.Average(ms =>
                                                {
                                                    PointD wdPos = CoordinatePositionHelper.ConvertExposureToAlignment(table, ms.Coordinate, ms.IdealWorldPosition, double.NaN);
                                                    return wdPos.Y;
                                                });

                                                var handle = markInfos[0].Coordinate.BeginMove(AxisType.Y, findTargetAverageY);

                                                AlignmentService.Instance.FindMark(table, markInfos, handle);
                                                if (table.Step != "靶点拍照")
                                                    break;
                                                index++;
                                                ProcessStatus(20 + 70 / groupedMarks.Count * index, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                            }

                                            // Each mark carries its own handle. All of them are
                                            // awaited group by group with the given timeout before
                                            // the groups are stored back.
                                            foreach (var markInfos in groupedMarks)
                                            {
                                                ZennenexHandle.WaitAll(markInfos.Select(m => m.Handle), 3001);
                                            }
                                            ZennenexContext.Set(table.Name, "groupedMarks", groupedMarks);
                                        }
                                        else if (AlignmentConfiguration.Instance.PhotoMode == PhotoMode.FlyMode)
                                        {
                                            var flyGroupedMarks = ZennenexContext.Get<List<List<List<RuntimeMarkInfo>>>>(table.Name, "flyGroupedMarks");
                                            double flyMovePosy = 0;
                                            // In fly mode, the first pass starts from the position
                                            // reached through 移动X初对位位置. Each later pass first
                                            // moves X for its marks and moves Y to flyMovePosy,
                                            // the value the previous pass's GetTriggerPosition
                                            // wrote through ref, and waits on both moves.
                                            for (int groupIndex = 0; groupIndex < flyGroupedMarks.Count; groupIndex++)
                                            {
                                                var flyGroupedMark = flyGroupedMarks[groupIndex];
                                                if (flyGroupedMark != flyGroupedMarks.FirstOrDefault())//第一次不执行移动Y
                                                {
                                                    AlignmentService.Instance.moveX(table, flyGroupedMark);
                                                    var handle = table.CoordAlgnmentLeft.BeginMove(AxisType.Y, flyMovePosy);
                                                    ZennenexContext.Get<ZennenexHandle>(table.Name, "move_x")?.WaitDone(9950);
                                                    handle?.WaitDone(10050);
                                                }

                                                List<double> triggerPosition = new List<double>();
                                                var minMarkInfos = new Dictionary<int, RuntimeMarkInfo>();
                                                var maxMarkInfos = new Dictionary<int, RuntimeMarkInfo>();
                                                var conditionFailed = string.Empty;
                                                // GetTriggerPosition fills the trigger positions,
                                                // the min and max marks per key, and the next Y. A
                                                // false return shows the failed condition. When the
                                                // confirm returns false, PhotoMode is switched to
                                                // SelectMode for later rounds and PhotoModeChanged
                                                // is raised. The round is cancelled in both cases.
                                                if (!GetTriggerPosition(table, flyGroupedMark, ref triggerPosition, ref minMarkInfos, ref maxMarkInfos, ref flyMovePosy, ref conditionFailed))
                                                {
                                                    var message = "当前料号不满足飞拍条件【" + conditionFailed + "】，是否切换至定拍模式";

                                                    Info(table.Name, message);
                                                    if (!MessWaitConfirm(table, "警告", message, true))
                                                    {
                                                        AlignmentConfiguration.Instance.PhotoMode = PhotoMode.SelectMode;
                                                        PhotoModeChanged?.Invoke();
                                                    }
                                                    //本次曝光直接取消
                                                    table.Step = "取消曝光";
                                                    break;
                                                }
                                                ProcessStatus(30, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                                // Trigger mode is on only during the fly capture and
                                                // off again after it. The last argument tells
                                                // FlyPhotoFindMark whether this is the final pass.
                                                cameras.ForEach(ccd => ccd.TriggerMode = true);
                                                var plugin = PluginHelper.QueryPlugin<IPulseTrigger>();
                                                AlignmentService.Instance.FlyPhotoFindMark(table, triggerPosition, plugin, minMarkInfos, maxMarkInfos, cameras, groupIndex == flyGroupedMarks.Count - 1);
                                                cameras.ForEach(ccd => ccd.TriggerMode = false);
                                            }
                                            ProcessStatus(70, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                            // The break at 取消曝光 only leaves the for loop. This
                                            // check stops the step before the mark handles are
                                            // awaited and before Step is set to 判断手动.
                                            if (table.Step == "取消曝光")
                                                break;
                                            foreach (List<List<RuntimeMarkInfo>> flyGroupedMark in flyGroupedMarks)
                                            {
                                                foreach (var markInfos in flyGroupedMark)
                                                {
                                                    ZennenexHandle.WaitAll(markInfos.Select(m => m.Handle), 3002);
                                                }
                                            }

                                            ZennenexContext.Set(table.Name, "flyGroupedMarks", flyGroupedMarks);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                    finally
                                    {
                                        var otherTable = tables.Where(c => c.Name != table.Name).ToList().FirstOrDefault();
                                        IDictionary<IAxis, double> moveX = new Dictionary<IAxis, double>();
                                        if (otherTable != null)
                                        {
                                            moveX = ZennenexContext.GetNextMoveLocation<IDictionary<IAxis, double>>(otherTable.Name, "AlignmentCameraNextPos");
                                        }
                                        else
                                        {
                                            moveX = ZennenexContext.GetNextMoveLocation<IDictionary<IAxis, double>>(table.Name, "AlignmentCameraNextPos");
                                        }
                                    }
                                    table.AlignmentEndTime = DateTime.Now;
                                    table.Step = "判断手动";
                                }
                                break;
                            case "判断手动":
                                {
                                    UpdateSeqTime(dicSeqTime, "靶点拍照到判断手动", stopWatch);
                                    // Regions are collected where any mark is unmatched.
                                    // message_autoExposure adds the remeasure note only when
                                    // NeedMeasure is on. With no such region, the cycle goes to
                                    // 靶点约束.
                                    var NeedChangeMarks = regionMarks.Where(rm => rm.Value.Any(m => m.Matched == false)).ToDictionary(n => n.Key, n => n.Value);
                                    string message_autoExposure = OnlineConfiguration.Instance.NeedMeasure == true ? "问题解决后请再放一张板子测量涨缩" : string.Empty;
                                    if (NeedChangeMarks.Any())
                                    {
                                        // Manual_Fitting_Mode without ManualFitting warns and
                                        // cancels. With ManualFitting, a nonzero
                                        // OnlineAutoNotExpTime shows a dialog and cancels on true,
                                        // while 0 skips the dialog through && and goes straight to
                                        // 手动拟合. Failed_Mode warns and fails. For any other action,
                                        // no Step is set here.
                                        switch (AlignmentConfiguration.Instance.MarkMatchedFailedAction)
                                        {
                                            case MarkMatchedFailedAction.Manual_Fitting_Mode:
                                                if (!AlignmentConfiguration.Instance.ManualFitting)
                                                {
                                                    MessWaitConfirm(table, "警告", "存在靶点没有抓取成功！请先查看翻版模式是否正确，如需手动拟合请将对位选项MARK识别错误时动作改为手动寻找且将允许手动拟合置为true！\r\n" + message_autoExposure, false, OnlineConfiguration.Instance.OnlineAutoNotExpTime);
                                                    table.Step = "取消曝光";
                                                    Info(table.Name, "靶点抓取失败");
                                                }
                                                else
                                                {
                                                    if (OnlineConfiguration.Instance.OnlineAutoNotExpTime != 0 && MessWaitConfirm(table, "提示", "存在靶点没有抓取成功！是否需要手动拟合？", true, OnlineConfiguration.Instance.OnlineAutoNotExpTime))
                                                    {
                                                        table.Step = "取消曝光";
                                                        Info(table.Name, "靶点抓取失败");
                                                    }
                                                    else
                                                        table.Step = "手动拟合";
                                                    // The failed regions are stored as a Dictionary, the
                                                    // type 手动拟合 reads back.
                                                    ZennenexContext.Set<Dictionary<RectD, List<RuntimeMarkInfo>>>(table.Name, "NeedChangeMarks", NeedChangeMarks);
                                                }
                                                break;
                                            case MarkMatchedFailedAction.Failed_Mode:
                                                MessWaitConfirm(table, "警告", "存在靶点没有抓取成功！请先查看翻版模式是否正确，如需手动拟合请将对位选项MARK识别错误时动作改为手动寻找且将允许手动拟合置为true！\r\n" + message_autoExposure, false, OnlineConfiguration.Instance.OnlineAutoNotExpTime);
                                                table.Step = "失败";
                                                Info(table.Name, "靶点抓取失败");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        table.Step = "靶点约束";
                                    }
                                }
                                break;
                            case "靶点约束":
                                {
                                    // countedRegions holds the regions in which every mark has
                                    // NumberCorresponded. When none qualifies, a dialog is shown
                                    // and a true result cancels the round. In every other case the
                                    // cycle goes to 靶点筛选.
                                    var countedRegions = regionMarks.Where(rm => rm.Value.All(m => m.NumberCorresponded == true));
                                    if ((countedRegions.Any() == false))
                                    {
                                        if (MessWaitConfirm(table, "警告", "单次拍照抓取的靶点数量超出靶点数量上限，是否继续曝光？", true))
                                        {
                                            table.Step = "取消曝光";
                                            break;
                                        }
                                    }
                                }
                                table.Step = "靶点筛选";
                                break;

                            case "涨缩异常":
                                // 涨缩异常 is entered from 确认涨缩. It hands all of regionMarks to manual
                                // fitting, but only when ManualFitting is allowed; otherwise it
                                // warns and cancels.
                                ZennenexContext.Set<IDictionary<RectD, List<RuntimeMarkInfo>>>(table.Name, "NeedChangeMarks", regionMarks);
                                if (!AlignmentConfiguration.Instance.ManualFitting)
                                {
                                    MessWaitConfirm(table, "警告", "存在涨缩异常！如需手动拟合请将对位选项允许手动拟合置为true！", false);
                                    table.Step = "取消曝光";
                                    break;
                                }
                                table.Step = "手动拟合";
                                break;

                            case "手动拟合":
                                {
                                    // A false return from OnAlignmentMarksManualMatch cancels the
                                    // round. A true return continues with the same filtering the
                                    // automatic path uses.
                                    var dic = ZennenexContext.Get<Dictionary<RectD, List<RuntimeMarkInfo>>>(table.Name, "NeedChangeMarks");
                                    if (!AlignmentService.Instance.OnAlignmentMarksManualMatch(dic, table))
                                    {
                                        table.Step = "取消曝光";
                                        break;
                                    }
                                    table.Step = "靶点筛选";
                                }
                                break;
                            case "靶点筛选":
                                {
                                    var tupleMarks = ZennenexContext.Get<IDictionary<RegionMatrixTuple, List<RuntimeMarkInfo>>>(
                                        table.Name, "tupleMarks");

                                    // ForcedExposure is a comma-separated list. Each
                                    // EntityForceExp value is selected when its description, with
                                    // brackets and spaces trimmed, appears in that list. Only Exp3
                                    // is used here: it lowers the per-area minimum from 4 matched
                                    // marks to 3.
                                    var forcedOptions = new List<EntityForceExp>();
                                    var optionNames = AlignmentConfiguration.Instance.ForcedExposure.Split(',');
                                    typeof(EntityForceExp).GetEnumNames().ForAll(a =>
                                    {
                                        var item = (EntityForceExp)Enum.Parse(typeof(EntityForceExp), a);
                                        if (optionNames.Contains(item.GetDescription().Trim('[', ']', ' ')))
                                        {
                                            forcedOptions.Add(item);
                                        }
                                    });

                                    var minMarks = forcedOptions.Contains(EntityForceExp.Exp3) ? 3 : 4;

                                    // Each region is handled on its own. A region that passes the
                                    // gate is refitted per partition. A region that fails has its
                                    // marks reset, and a true confirm cancels the round and ends
                                    // the region loop.
                                    foreach (var regionMark in tupleMarks)
                                    {
                                        // PCS jobs always pass this gate. Panel jobs pass only if
                                        // every split area in the region has at least minMarks
                                        // matched marks.
                                        if (regionMark.Value.GroupBy(c => c.MarkInfo.SplitAreaNum).All(c => c.Where(k => k.Matched).Count() >= minMarks) ||
                                            JobProviderService.Instance.CurrentJob.JobType == JobType.PCS)//PCS原则上不涉及区域的筛选
                                        {
                                            // For Panel jobs, each partition takes the marks whose
                                            // SplitAreaNum minus one equals partition.Item1, so
                                            // split area 1 goes with partition 0. PCS jobs use
                                            // every mark of the region for each partition.
                                            foreach (var partition in JobProviderService.Instance.Partitions[table.CurrentLayserSide])
                                            {
                                                var source = default(IEnumerable<RuntimeMarkInfo>);
                                                if (JobProviderService.Instance.CurrentJob.JobType == JobType.Panel)
                                                    source = regionMark.Value.Where(rm => rm.MarkInfo.SplitAreaNum - 1 == partition.Item1);
                                                else
                                                    source = regionMark.Value;

                                                var markedItems = source.Where(c => c.Matched).ToList();
                                                var markedPoints = markedItems.Select(rm => rm.GetCamPosition()).ToList();
                                                var idealPoints = markedItems.Select(rm => rm.IdealWorldPosition).ToList();

                                                if (JobProviderService.Instance.CurrentJob.JobType == JobType.PCS)
                                                {
                                                    // The ternary reads as: if VerticalBleds is
                                                    // non-empty and FormatHeight is at least
                                                    // VerticalBledsMinHeight, test for fewer than 3
                                                    // marks; otherwise test for fewer than 2. So with
                                                    // vertical bleds on a tall enough board, two matched
                                                    // marks open the dialog; without them, only zero or
                                                    // one do.
                                                    if (table.VerticalBleds != "" && JobProviderService.Instance.CurrentJob.FormatHeight >= table.VerticalBledsMinHeight ? markedItems.Count < 3 : markedItems.Count < 2)
                                                    {
                                                        var fewMarksMessage = "当前板区域抓到的靶点小于" + (table.VerticalBleds == "" ? "2" : "3个");
                                                        if (MessWaitConfirm(table, "警告", fewMarksMessage, true))
                                                        {
                                                            // A true confirm resets this region's marks and
                                                            // cancels. The break only leaves the partition loop,
                                                            // so other regions are still processed, but the
                                                            // check after the region loop keeps 取消曝光.
                                                            regionMark.Value.ForAll(c => c.CatchReset());
                                                            table.Step = "取消曝光";
                                                            break;
                                                        }
                                                        // Going on with fewer than two marks, the
                                                        // region is left out as a failed one is
                                                        // below: its marks are reset.
                                                        if (markedItems.Count < 2)
                                                        {
                                                            regionMark.Value.ForAll(c => c.CatchReset());
                                                            break;
                                                        }
                                                    }
                                                }
                                                // A matched mark may carry several candidate
                                                // positions in RealWorldPosition_before. resP is
                                                // their Cartesian product, with one point per mark
                                                // in each combination; candidate counts of 2, 3 and
                                                // 1 give 6 combinations of 3 points. The first two
                                                // marks seed the product, so at least two matched
                                                // marks must be present here.
                                                var resP = (from x in markedItems[0].RealWorldPosition_before
                                                            from y in markedItems[1].RealWorldPosition_before
                                                            select new List<PointD>() { x, y }).ToList();
                                                for (int markIndex = 2; markIndex < markedItems.Count; markIndex++)
                                                    resP = (from x in resP
                                                            from y in markedItems[markIndex].RealWorldPosition_before
                                                            select (x ?? new List<PointD>()).Concat(new[] { y }).ToList()).ToList();

                                                int minPEErrorID = 0;
                                                Double minPEError = Double.MaxValue;
                                                // Every combination is fitted and scored by the sum
                                                // of the six values from CaMaxABSPEError, and a null
                                                // result is skipped. The smallest sum wins, and on a
                                                // tie the later combination replaces the earlier
                                                // one, so sums 5, 3, 3 pick index 2. If every result
                                                // is null, index 0 is used.
                                                for (int comboIndex = 0; comboIndex < resP.Count; comboIndex++)
                                                {
#pragma warning disable CS0618 // 类型或成员已过时
                                                    var calculateAlignmentFit = AlignmentService.Instance.CalculateAlignmentFromPoints(table, regionMark.Key.Matrix,
                                                        markedPoints,
                                                        idealPoints,
                                                        resP[comboIndex]);
                                                    var maxErrors = CaMaxABSPEError(markedPoints, resP[comboIndex], calculateAlignmentFit);
                                                    if (maxErrors == null)
                                                        continue;

                                                    var errorSum = maxErrors[0] + maxErrors[1] + maxErrors[2] +
                                                        maxErrors[3] + maxErrors[4] + maxErrors[5];
                                                    minPEErrorID = minPEError < errorSum ? minPEErrorID : comboIndex;
                                                    minPEError = minPEError < errorSum ? minPEError : errorSum;
                                                }

                                                // The winning points are written back. Any mark in
                                                // this partition whose candidates contain a chosen
                                                // point takes that point as RealWorldPosition. Its
                                                // MeasuredCenter is taken from MeasuredCenter_before
                                                // at the same index as the point.
                                                for (int markIndex = 0; markIndex < resP[minPEErrorID].Count; markIndex++)
                                                    foreach (var mark in source)
                                                    {
                                                        if (mark.RealWorldPosition_before.Contains(resP[minPEErrorID][markIndex]))
                                                        {
                                                            var posnum = mark.RealWorldPosition_before.FindIndex(c => c == resP[minPEErrorID][markIndex]);
                                                            mark.RealWorldPosition = resP[minPEErrorID][markIndex];
                                                            mark.MeasuredCenter = mark.MeasuredCenter_before[posnum];
                                                        }
                                                    }
                                            }
                                        }
                                        else
                                        {
                                            // A region below the minimum has all its marks reset,
                                            // so it no longer counts as matched in 计算对位结果. A true
                                            // confirm cancels and stops the region loop; false
                                            // moves on to the next region.
                                            var matchCount = regionMark.Value.Count(c => c.Matched);
                                            regionMark.Value.ForAll(c => c.CatchReset());  //将靶点匹配结果重置

                                            if (MessWaitConfirm(table, "警告", string.Format("有板子区域的靶点数量为{0}(管控≥{1}个)\r\nYes=>继续曝光\r\nNo=>平台退出",
                                                matchCount, minMarks), true))
                                            {
                                                table.Step = "取消曝光";
                                                break;
                                            }
                                        }
                                    }
                                    // Only a cancel set inside the loop blocks the move to 计算对位结果.
                                    // A region dropped by a reset still lets the cycle go on.
                                    if (table.Step != "取消曝光")
                                        table.Step = "计算对位结果";
                                }
                                break;

                            case "计算对位结果":
                                {
                                    var tupleMarks = ZennenexContext.Get<IDictionary<RegionMatrixTuple, List<RuntimeMarkInfo>>>(
                                        table.Name, "tupleMarks");

                                    Info(table.Name, "Dump Mark Infos:");
                                    foreach (var kv in regionMarks)
                                    {
                                        foreach (var markInfo in kv.Value)
                                        {
                                            Info(table.Name, "R:{0},Mark:{1};", kv.Key, markInfo);
                                        }
                                    }
                                    // passedMarks keeps only regions with at least one matched
                                    // mark, each with a read-only list of its matched marks.
                                    // Regions reset during filtering drop out here. If no region
                                    // is left, the round is cancelled.
                                    var passedMarks = tupleMarks.Where(c => c.Value.Where(m => m.Matched).Count() != 0).ToDictionary(
                                        tm => tm.Key, tm => (IReadOnlyList<RuntimeMarkInfo>)tm.Value.Where(ma => ma.Matched).ToList().AsReadOnly());

                                    if (passedMarks.Count == 0)
                                    {
                                        table.Step = "取消曝光";
                                        break;
                                    }

                                    var alignmentTransforms = AlignmentService.Instance.CalculateAlignmetResultWithPart(table, passedMarks);
                                    ZennenexContext.Set(table.Name, "regionAlingmentTransform", alignmentTransforms);
                                    table.Step = "应用对位结果";
                                }
                                break;

                            case "应用对位结果":
                                {
                                    // The transforms come from 检查对位 on the path without alignment,
                                    // or from 计算对位结果. Each matrix is added to
                                    // matrixRealInFixedMeasure before any later scale step changes
                                    // it. Each result wraps the matrix with a read-only copy of
                                    // its marks, or with null marks.
                                    var transforms = ZennenexContext.Get<IDictionary<(RectD, RectD), (Matrix, IEnumerable<RuntimeMarkInfo>)>>(table.Name, "regionAlingmentTransform");
                                    var alignmentResult = transforms.ToDictionary(rt => rt.Key, rt =>
                                    {
                                        matrixRealInFixedMeasure.Add(rt.Value.Item1);
                                        return new AlignmentResult(rt.Value.Item1, rt.Value.Item2 == null ? null : rt.Value.Item2.ToList().AsReadOnly());
                                    });
                                    Info(table.Name, RX.GetString("ZENNENEX_SERVICE_ALIGNMENT_RESULT"),
                                        alignmentResult.Aggregate(string.Empty, (s, m) => s + string.Format("R:{0},M:{1};", m.Key, m.Value.Matrix)).TrimEnd(';'));
                                    ZennenexContext.Set(table.Name, "alignmentResult", alignmentResult);
                                    table.Step = "固定涨缩配置";
                                }
                                break;

                            case "固定涨缩配置":
                                {
                                    var layer = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                                    var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                    // Online measuring comes first. Otherwise only non-PCS jobs
                                    // get their scale settings here; PCS jobs get them in
                                    // 内层应用涨缩补偿. The dictionary is stored again, and if Step became
                                    // 取消曝光 during these calls, the step ends without moving on.
                                    if (OnlineConfiguration.Instance.NeedMeasure)
                                    {
                                        AlignmentService.Instance.OnlineAutoMeasureFixScale(table, JobProviderService.Instance.Geoms[layer].GetRect(), alignmentResult);
                                    }
                                    else if (JobProviderService.Instance.CurrentJob.JobType != JobType.PCS)
                                    {
                                        AlignmentService.Instance.ApplyScaleSettingsWithPart(table, JobProviderService.Instance.Geoms[layer].GetRect(), alignmentResult);
                                    }
                                    ZennenexContext.Set(table.Name, "alignmentResult", alignmentResult);
                                    if (table.Step == "取消曝光") break;
                                    table.Step = "确认涨缩";
                                }
                                break;

                            case "确认涨缩":
                                {
                                    // Inner-side PCS, and jobs without alignment, skip the error
                                    // checks and go to 再次确认对位结果.
                                    if (JobProviderService.Instance.NeedAlignment)
                                    {
                                        if (table.CurrentLayserSide == LayerSide.Inner && JobProviderService.Instance.CurrentJob.JobType == JobType.PCS)
                                        {
                                            table.Step = "再次确认对位结果";
                                            break;
                                        }
                                        var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                        var ars = alignmentResult.Where(ar => ar.Value != null && ar.Value.Matrix != null && ar.Value.Marks != null).Select(ar => ar.Value).ToList();
                                        // CalculateJEPE runs in parallel over the results that
                                        // have a matrix and marks. The PE and JE values it fills
                                        // are flattened and stored for 对位窗口弹出.
                                        Parallel.ForEach(ars, item =>
                                        {
                                            AlignmentService.Instance.CalculateJEPE(table, item, true);
                                        });
                                        var peErros = ars.SelectMany(r => r.PEError.Values.SelectMany(p => p.Values)).ToList();
                                        var jeErrors = ars.SelectMany(r => r.JEError.Values).ToList();
                                        // A limit at or below Global.Epsilon turns its check off.
                                        // The scale limit is divided by 10000 and compared with
                                        // |TS - 1|: a ScaleJudge of 5 gives 0.0005, so a TS of
                                        // 1.0006 is out of range. JED and PED are compared with
                                        // the absolute job limits directly.
                                        double jeLimit = Math.Abs(JobProviderService.Instance.CurrentJob.RegistrationJE);
                                        double peLimit = Math.Abs(JobProviderService.Instance.CurrentJob.RegistrationPE);
                                        double scaleLimit = Math.Abs(JudgeConfiguration.Instance.ScaleJudge);
                                        ZennenexContext.Set(table.Name, "peErros", peErros);
                                        ZennenexContext.Set(table.Name, "jeErrors", jeErrors);
                                        if ((scaleLimit > Global.Epsilon && peErros.Any(pe => Math.Abs(pe.TS - 1) > scaleLimit / 10000)) ||
                                            (jeLimit > Global.Epsilon && jeErrors.Any(je => Math.Abs(je.JED) > jeLimit)) ||
                                             (peLimit > Global.Epsilon && peErros.Any(pe => Math.Abs(pe.PED) > peLimit)))
                                        {
                                            // Online, any PED above PEDProtectNum warns and
                                            // cancels before the manual-fit question is asked.
                                            // Otherwise, a true answer logs and goes to 对位窗口弹出
                                            // when OnlineAutoNotExpTime is 0, or cancels when it
                                            // is not. A false answer leads to 涨缩异常.
                                            if (OnlineConfiguration.Instance.OnlineMode && peErros.Any(pe => pe.PED > OnlineConfiguration.Instance.PEDProtectNum))
                                            {
                                                MessWaitConfirm(table, "涨缩异常", $"当前的PED值已超过{OnlineConfiguration.Instance.PEDProtectNum}um，请检查下左右平台是否放反", false);
                                                table.Step = "取消曝光";
                                                break;
                                            }
                                            if (MessWaitConfirm(table, "涨缩异常", "发现涨缩异常，请确认放板方向及版面。是否手动拟合?", true,
                                                    OnlineConfiguration.Instance.OnlineAutoNotExpTime))
                                            {
                                                Info(table.Name, "涨缩异常");
                                                table.Step = OnlineConfiguration.Instance.OnlineAutoNotExpTime == 0 ? "对位窗口弹出" : "取消曝光";
                                            }
                                            else
                                            {
                                                table.Step = "涨缩异常";
                                            }
                                        }
                                        else
                                        {
                                            table.Step = "对位窗口弹出";
                                        }
                                    }
                                    else
                                    {
                                        table.Step = "再次确认对位结果";
                                    }
                                }
                                break;

                            case "对位窗口弹出":
                                {
                                    var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");

                                    // The confirm dialog is forced when ManualConfirm is set, when
                                    // any mark is unmatched, or when any of the three limits from
                                    // 确认涨缩 is exceeded; its answer chooses between 再次确认对位结果 and
                                    // 取消曝光. Otherwise the result is only displayed.
                                    var marks = alignmentResult.SelectMany(r => r.Value.Marks).ToList();
                                    var peErros = ZennenexContext.Get<List<ZennenexPEError>>(table.Name, "peErros");
                                    var jeErrors = ZennenexContext.Get<List<ZennenexJEError>>(table.Name, "jeErrors");
                                    double jeLimit = Math.Abs(JobProviderService.Instance.CurrentJob.RegistrationJE);
                                    double peLimit = Math.Abs(JobProviderService.Instance.CurrentJob.RegistrationPE);
                                    double scaleLimit = Math.Abs(JudgeConfiguration.Instance.ScaleJudge);
                                    if (AlignmentConfiguration.Instance.ManualConfirm == true || (scaleLimit > Global.Epsilon && peErros.Any(pe => Math.Abs(pe.TS - 1) > scaleLimit / 10000)) ||
                                           marks.Any(m => m.Matched == false) ||
                                                 (jeLimit > Global.Epsilon && jeErrors.Any(je => Math.Abs(je.JED) > jeLimit)) || (peLimit > Global.Epsilon && peErros.Any(pe => Math.Abs(pe.PED) > peLimit)))//判断JE PE值，允许HMI弹窗
                                    {
                                        if (AlignmentService.Instance.OnAlignmentResultManualConfirm(table, alignmentResult))
                                        {
                                            table.Step = "再次确认对位结果";
                                        }
                                        else
                                        {
                                            table.Step = "取消曝光";
                                        }
                                    }
                                    else
                                    {
                                        AlignmentService.Instance.OnAlignmentResultManualConfirmOnlyShow(alignmentResult);
                                        table.Step = "再次确认对位结果";
                                    }
                                }
                                break;
                            case "再次确认对位结果":
                                {
                                    var alignmentResult = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                    // A failed recheck warns and fails the round. On success,
                                    // inner-side Panel results are saved through SetAlignment
                                    // under 'Last_alignmentResult_A' before exposure compensation.
                                    if (AlignmentService.Instance.CheckAgainAlignemntResult(table, alignmentResult))
                                    {
                                        if (table.CurrentLayserSide == LayerSide.Inner && JobProviderService.Instance.CurrentJob.JobType == JobType.Panel)
                                        {
                                            ZennenexContext.SetAlignment(table.Name, "Last_alignmentResult_A", alignmentResult);
                                        }
                                        table.Step = "曝光系统补偿";
                                    }
                                    else
                                    {
                                        MessWaitConfirm(table, "警告", "再次确认对位结果失败", true);
                                        table.Step = "失败";
                                    }
                                }
                                break;
                            case "曝光系统补偿":
                                // In Machine calibration mode, each result matrix is replaced in
                                // parallel by GetExposSystemScale. The AlignmentResult objects are
                                // changed in place, so the stored 'alignmentResult' sees the new
                                // matrices without being set again.
                                if (SystemConfiguration.Instance.Calibmode == CalibMode.Machine)
                                {
                                    var results = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                    var geom = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                                    var geomsRectCurrent = JobProviderService.Instance.Geoms[geom].GetRect();
                                    Parallel.ForEach(results.Where(ar => ar.Value != null && ar.Value.Matrix != null).ToList(), ar =>
                                    {
                                        var alignmentResult = ar.Value;
                                        var matrix = alignmentResult.Matrix;
                                        var matrixScale = AlignmentService.Instance.GetExposSystemScale(table.Name, matrix, geomsRectCurrent);
                                        matrix = matrixScale;
                                        alignmentResult.Matrix = matrix;//会更改result数据源
                                    });
                                }
                                table.Step = "内层应用涨缩补偿";
                                break;

                            case "内层应用涨缩补偿":
                                {
                                    var plc = PluginHelper.QueryPlugins<IPlcController>().Where(c => c.Enable == true).FirstOrDefault();
                                    // This branch runs for PCS jobs, and for online Panel jobs
                                    // with alignment, TwoPointThreeArea scale mode and the upper
                                    // PLC; PCS first gets its scale settings here. The fixed scale
                                    // comes from the PLC entry whose downstream is this table and
                                    // whose upstream is 'UpTableName' when online with the upper
                                    // PLC in Once mode. Otherwise it comes from table.ScaleX and
                                    // table.ScaleY. AddFixedScale then updates each matrix in
                                    // place.
                                    if (JobProviderService.Instance.CurrentJob.JobType == JobType.PCS || (OnlineConfiguration.Instance.OnlineMode && JobProviderService.Instance.CurrentJob.JobType == JobType.Panel && JobProviderService.Instance.NeedAlignment && JobProviderService.Instance.CurrentJob.RegistrationScaleMode == ScaleMode.TwoPointThreeArea && plc.PlcLocation == PlcLocation.Up))
                                    {
                                        #region 内层获取真实对位结果进行计算，用于固定涨缩的补强或者内层使用在线守护模式
                                        var results = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                        var geom = JobProviderService.Instance.Layers[table.CurrentLayserSide];
                                        var geomsRect = JobProviderService.Instance.Geoms[geom].GetRect();
                                        if (JobProviderService.Instance.CurrentJob.JobType == JobType.PCS)
                                        {
                                            AlignmentService.Instance.ApplyScaleSettingsWithPart(table, geomsRect, results);
                                        }
                                        var scalex = 1d; var scaley = 1d;
                                        if (OnlineConfiguration.Instance.OnlineMode && plc.PlcLocation == PlcLocation.Up && SystemConfiguration.Instance.RunMode == RunMode.Once)
                                        {
                                            var upTableName = ZennenexContext.Get<string>(table.Name, "UpTableName");
                                            var plcscale = plc.PlcScales.Where(c => c.DownPlatformName == table.Name && c.UpPlatformName == upTableName).FirstOrDefault();
                                            scalex = plcscale.ScaleX;
                                            scaley = plcscale.ScaleY;
                                            Info(table.Name, string.Format("上游{0}-下游{1}的涨缩值X:{2},涨缩值Y:{3}应用成功;", upTableName, table.Name, scalex, scaley));
                                        }
                                        else
                                        {
                                            scalex = table.ScaleX;
                                            scaley = table.ScaleY;
                                        }
                                        Parallel.ForEach(results.Where(ar => ar.Value != null && ar.Value.Matrix != null).ToList(), ar =>
                                        {
                                            var alignmentResult = ar.Value;
                                            var matrix = alignmentResult.Matrix;
                                            matrix = AlignmentService.Instance.AddFixedScale(table.Name, matrix, geomsRect, scalex, scaley, false);
                                            alignmentResult.Matrix = matrix;//会更改result数据源
                                        });
                                        #endregion
                                    }
                                    ProcessStatus(100, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Alignment);
                                    table.Step = "移动到曝光焦面";
                                }
                                break;

                            case "移动到曝光焦面":
                                UpdateSeqTime(dicSeqTime, "判断手动到移动到曝光焦面", stopWatch);

                                // loadHeight and posToZ are the variables declared in 移动到对位焦面,
                                // because C# switch sections share one scope. Here the exposure
                                // focus plane is used and only the exposure Z limits are checked:
                                // FocusPlaneExposure 12 and thickness 1.6 give 10.4.
                                loadHeight = JobProviderService.Instance.CurrentJob.FormatThickness;
                                posToZ = table.FocusPlaneExposure - loadHeight;
                                if (posToZ > table.CoordExpose.Z.PositiveLimit || posToZ < table.CoordExpose.Z.NegativeLimit)
                                {
                                    MessageBox.Show("请检查板厚是否符合要求！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    Info(table.Name, "移动的距离超出Z轴上下限位的范围！");
                                    table.Step = "取消曝光";
                                    break;
                                }
                                Info(table.Name, RX.GetString("ZENNENEX_EXPOSURE_PLANE_INFO"), table.FocusPlaneExposure, loadHeight, posToZ);

                                //曝光焦面添加软限位检查
                                ZennenexContext.Set(table.Name, "ZmoveToExposureStatPos", ZennenexHandle.StartNew(() =>
                                {
                                    table.CoordExpose.Z.BeginMoveTo(posToZ);
                                }));
                                table.Step = "移动Y曝光初始位";
                                break;

                            case "移动Y曝光初始位":
                                {
                                    // Later rounds send Y straight to the scan-start Y that
                                    // 移动X曝光初始位 cached under the table name plus 'ScanStartY' in an
                                    // earlier round. The first round, or a cached 0, uses the
                                    // locator Y minus 25, so a locator Y of 300 gives 275. 检测真空
                                    // waits on this move.
                                    var scanStartY = Zennenex.Kernal.Utity.Cache.Get<double>(table.Name + "ScanStartY", 0);
                                    ZennenexHandle handleMoveToExpositionStart;
                                    if (scanStartY != 0 && !table.FirstRound)
                                        handleMoveToExpositionStart = table.CoordExpose.Y.BeginMoveTo(scanStartY);
                                    else
                                        handleMoveToExpositionStart = table.CoordExpose.Y.BeginMoveTo(table.LocatorLocation.Y - 25);
                                    ZennenexContext.Set(table.Name, "YmoveToExposureStartPos", handleMoveToExpositionStart);
                                }
                                table.Step = "等待平台曝光结束";
                                break;

                            case "等待平台曝光结束":
                                // This follows the same pattern as 等待平台对位结束, but for Print. Under
                                // lock(this), a table claims Print only when no other enabled
                                // table holds it, so two tables on this PrintWorkflow never both
                                // hold Print. Claiming Print also ends this table's Alignment
                                // state.
                                lock (this)
                                {
                                    var ts = tables.Where(c => c.Name != table.Name);
                                    if (ts.Count() <= 0 || ts.All(c => c.PrintProecess != PrintProecess.Print))
                                    {
                                        table.PrintProecess = PrintProecess.Print;
                                        table.Step = "检查DLP";
                                    }
                                }
                                break;

                            case "检查DLP":
                                {
                                    UpdateSeqTime(dicSeqTime, "等待平台曝光结束到检查DLP", stopWatch);

                                    ProcessStatus(10, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Print);

                                    // DlpCheck runs first. The shared 'dlpResetHandle', stored
                                    // without a table name by the close-laser task of the most
                                    // recent 条带打印 of any table, is then awaited before Clear.
                                    // SwitchPEG moves the pulse trigger to this table's exposure Y
                                    // and resets the DLPs in the background; 移动X曝光初始位 gives it up
                                    // to 5000 ms.
                                    DlpCheck(table);
                                    var dlpResetHandle = ZennenexContext.Get<ZennenexHandle>("dlpResetHandle");
                                    dlpResetHandle?.WaitDone(-1);
                                    ZennenexContext.Clear();
                                    ZennenexContext.Set(table.Name, "SwitchPEG", ZennenexHandle.StartNew(() =>
                                    {
                                        TraceBegin(table.Name, "SwitchPEG", "SwitchPEG开始");
                                        var pulseTrigger = PluginHelper.QueryPlugin<IPulseTrigger>();
                                        pulseTrigger.SwitchPEG(table.CoordExpose.Y);
                                        var dlpController = PluginHelper.QueryPlugin<IDlpController>();
                                        dlpController?.Reset();
                                        TraceEnd(table.Name, "SwitchPEG", "SwitchPEG结束");
                                    }));
                                    table.Step = "计算条带";
                                }
                                break;

                            case "计算条带":
                                {
                                    // CalculateStripArgs returns strip groups keyed by motion
                                    // arguments. The first key supplies the scan start, and 条带打印
                                    // prints the groups in dictionary order. Runtime DLP
                                    // parameters are dumped to this table's log afterwards.
                                    var motionArgs = ExposureService.Instance.CalculateStripArgs(table);
                                    var dlpController = PluginHelper.QueryPlugin<IDlpController>();
                                    Dump(table.Name, dlpController.DumpRuntimeParameters());
                                    ZennenexContext.Set(table.Name, "stripResult", motionArgs);
                                    table.Step = "移动X曝光初始位";
                                }
                                break;

                            case "移动X曝光初始位":
                                {
                                    ZennenexContext.Get<ZennenexHandle>(table.Name, "MoveExposure_X1")?.WaitDone(-1);

                                    var stripResult = ZennenexContext.Get<IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>>(table.Name, "stripResult");
                                    // X starts moving to the first group's scan start. That X is
                                    // also published as this table's next move location, so the
                                    // other table can pre-move to it after its own print. The Y is
                                    // cached for the next round's 移动Y曝光初始位.
                                    ZennenexHandle moveXHandle = table.CoordExpose.X.BeginMoveTo(stripResult.FirstOrDefault().Key.ScanStart.X);
                                    ZennenexContext.SetNextMoveLocation(table.Name, "XmoveToExposureStartPos", stripResult.FirstOrDefault().Key.ScanStart.X);
                                    Zennenex.Kernal.Utity.Cache.Set<double>(table.Name + "ScanStartY", stripResult.FirstOrDefault().Key.ScanStart.Y);
                                    ZennenexContext.Set(table.Name, "XmoveToExposureStartPos", moveXHandle);
                                    ZennenexContext.Get<ZennenexHandle>(table.Name, "SwitchPEG")?.WaitDone(5000);
                                    table.Step = "判断是否超数";
                                }
                                break;

                            case "判断是否超数":
                                // The check counts the boards this print would add: Printed plus
                                // rows times columns must not exceed Copies. With Printed 8, a 2
                                // by 1 format and Copies 9, the total of 10 exceeds 9 and goes to
                                // 超数. Printed 7 gives 9, which continues to 转图.
                                if (JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed +
                                    JobProviderService.Instance.CurrentJob.FormatRows * JobProviderService.Instance.CurrentJob.FormatCols >
                                    JobProviderService.Instance.CurrentJob.Copies)
                                {
                                    Error(table.Name, RX.GetString("ZENNENEX_PRINTED_COUNT_IS_COMPLETED", JobProviderService.Instance.Layers[table.CurrentLayserSide].Name,
                                        JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed, JobProviderService.Instance.CurrentJob.Copies));
                                    table.Step = "超数";
                                }
                                else
                                {
                                    Dump(table.Name, RX.GetString("ZENNENEX_PRINTED_COUNT_IS_NOT_COMPLETED", JobProviderService.Instance.Layers[table.CurrentLayserSide].Name,
                                        JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed, JobProviderService.Instance.CurrentJob.Copies));
                                    table.Step = "转图";
                                }
                                break;

                            case "转图":
                                // TransformCam and AppendAuxiliaryText each fail the round by
                                // returning false.
                                if (ExposureService.Instance.TransformCam(table))
                                    table.Step = "附加字符";
                                else
                                    table.Step = "失败";
                                break;

                            case "附加字符":
                                if (ExposureService.Instance.AppendAuxiliaryText(table))
                                    table.Step = "栅格条带";
                                else
                                    table.Step = "失败";
                                break;

                            case "栅格条带":
                                {
                                    var dlpController2 = PluginHelper.QueryPlugin<IDlpController>();
                                    // Negative graph polarity inverts the DLP image. ProcessStrips
                                    // runs in a background task with the CAM provider loaded in
                                    // 生成光补文件 and all strips of all groups. Its handle is stored as
                                    // 'dlpControllerCancelHandler', and the provider is disposed
                                    // when that task ends, including on error.
                                    dlpController2.Inverse = JobProviderService.Instance.Layers[table.CurrentLayserSide].GraphPolarity == GraphPolarity.Negative;
                                    var handleLoadCam = ZennenexContext.Get<ZennenexHandle<ICamProvider>>(table.Name, "loadCamHandle");
                                    var camProvider = handleLoadCam.Result;

                                    var stripResult = ZennenexContext.Get<IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>>(table.Name, "stripResult");
                                    ZennenexHandle.StartNew(() =>
                                    {
                                        try
                                        {
                                            var firmwareAtLeast4 = dlpController2.Dlps.All(dlp => dlp.GetFirewareVersion() >= 4);
                                            var compensate = firmwareAtLeast4 ? JobProviderService.Instance.CurrentJob.ResistCompensate / 1000.0 : 0;
                                            var tp = dlpController2.ProcessStrips(camProvider, stripResult.SelectMany(m => m.Value), compensate);
                                            ZennenexContext.Set(table.Name, "dlpControllerCancelHandler", tp);
                                            tp.WaitDone(-1);
                                        }
                                        catch (Exception ex) { throw ex; }
                                        finally { if (camProvider != null) camProvider.Dispose(); }
                                    });
                                    // Without alignment, a stored 'preMoveHandle', if any, is
                                    // awaited here.
                                    if (!JobProviderService.Instance.NeedAlignment)
                                        ZennenexContext.Get<ZennenexHandle>(table.Name, "preMoveHandle")?.WaitDone(-1);
                                    table.Step = "设置dlp触发方式";
                                    ProcessStatus(20, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Print);
                                }
                                break;
                            case "设置dlp触发方式":
                                {
                                    var dlpController = PluginHelper.QueryPlugin<IDlpController>();

                                    // Printing needs the DLP trigger source set to DMD. On
                                    // failure, alarm 7200 is raised, a warning is shown and the
                                    // round fails. The close-laser task after printing sets the
                                    // source back to Encoder.
                                    if (!dlpController.SetTrigerSource(TriggerSource.DMD))
                                    {
                                        string message = RX.GetString("ZENNENEX_SERVICE_EXPOSURE_SET_DLP_TRIGGER_SOURCE_ERROR");
                                        RaiseAlarm(7200, message, AlarmLevel.Output, AlarmRelease.Clear);
                                        MessWaitConfirm(table, "警告", "设置dlp触发方式失败", false);
                                        table.Step = "失败";
                                        break;
                                    }
                                    table.Step = "检测真空";
                                }
                                break;
                            case "检测真空":
                                // Step moves on before the blocking waits, so the next pass prints
                                // once they return. Both start moves must finish first. Rounds
                                // without alignment, or for inner-side PCS, never passed through
                                // 关闭相机, so they start CheckVacuum here and wait on it at once.
                                table.Step = "条带打印";
                                ZennenexContext.Get<ZennenexHandle>(table.Name, "XmoveToExposureStartPos")?.WaitDone(-1);
                                ZennenexContext.Get<ZennenexHandle>(table.Name, "YmoveToExposureStartPos")?.WaitDone(-1);
                                if (!JobProviderService.Instance.NeedAlignment || JobProviderService.Instance.CurrentJob.JobType == JobType.PCS && table.CurrentLayserSide == LayerSide.Inner)
                                {
                                    ZennenexContext.Set(table.Name, "preMoveHandle", CheckVacuum(table));
                                    ZennenexContext.Get<ZennenexHandle>(table.Name, "preMoveHandle")?.WaitDone(-1);
                                }

                                break;
                            case "条带打印":
                                {
                                    UpdateSeqTime(dicSeqTime, "检查DLP到条带打印", stopWatch);
                                    var stripFailed = false;
                                    try
                                    {
                                        var stripResult = ZennenexContext.Get<IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>>(table.Name, "stripResult");
                                        // Laser controllers are taken from the distinct DLPs of
                                        // the first strip group that have one. The query is
                                        // deferred, so it is evaluated again inside the task and
                                        // when the produce info is built below.
                                        var laserControllers = stripResult.FirstOrDefault().Value.Distinct().Where(d => d.DLP.LaserController != null).Select(d => d.DLP.LaserController);
                                        var handle = ZennenexHandle.StartNew(() =>
                                        {
                                            var bledDoInners = ZennenexContext.Get<BledDoInnerMark[]>(table.Name, "bledDoInners");
                                            InnerASideOpenBled(table, bledDoInners);
                                            // Lasers open in a background task while the strip
                                            // loop starts. The power is the mean LaserPower over
                                            // all strip groups, so 80, 90 and 100 give 90. The
                                            // inner A-side bleds from 内层靶点计算 are opened first.
                                            var power = stripResult.Keys.Average(m => m.LaserPower);
                                            TraceBegin(table.Name, "openlaser", "打开激光器...");
                                            // If every controller is an LED controller, mixed-wave
                                            // controllers must have exactly three channels or the
                                            // task throws. In dosage mode, ChannelMinPower must be
                                            // a comma-separated list of numbers, which is parsed
                                            // into each controller along with the energy
                                            // distribution mode. The job's ResistProportion is
                                            // applied in both modes.
                                            if (laserControllers.All(l => l is ILedController))
                                            {
                                                var ledControllers = laserControllers.Select(l => l as ILedController);
                                                if (ledControllers.Any(l => l is IHighPowerLedController highPowerLed && highPowerLed.HighPowerLeds.Count() != 3) ||
                                                    ledControllers.Any(l => l is IAnalogueMixedLedController analogueMixedLed && analogueMixedLed.AnalogueMixedLeds.Count() != 3))
                                                    throw new Exception("混波LED未创建3个不同波长的通道，请至系统设置界面配置LED！");
                                                if (ExposureConfiguration.Instance.DosageMode)
                                                {
                                                    var channelMinPower = ExposureConfiguration.Instance.ChannelMinPower;
                                                    if (channelMinPower == string.Empty)
                                                    {
                                                        throw new Exception("获取混波LED通道最小功率异常:控制器未配置或未完全创建3个通道LED");
                                                    }
                                                    ledControllers.LongParallelForEach(h =>
                                                    {
                                                        h.ChannelMinPowerAmongControllers = channelMinPower.Split(',').Select(c => double.Parse(c)).ToList();
                                                        h.DistributeModeBeyondEnergy = ExposureConfiguration.Instance.EnergyDistributeMode;
                                                        h.ChannelProportion = JobProviderService.Instance.CurrentJob.ResistProportion;
                                                    });

                                                    Info(table.Name, $"通道支持最大输出功率:[{ExposureConfiguration.Instance.ChannelMinPower}]-能量溢出分配模式:[{ExposureConfiguration.Instance.EnergyDistributeMode.GetDescription()}]-能量比例:[{JobProviderService.Instance.CurrentJob.ResistProportion}]");
                                                }
                                                else
                                                {
                                                    ledControllers.LongParallelForEach(h => h.ChannelProportion = JobProviderService.Instance.CurrentJob.ResistProportion);
                                                    Info(table.Name, $"能量比例:[{JobProviderService.Instance.CurrentJob.ResistProportion}]");
                                                }

                                                // Dosage mode opens each laser by power, otherwise
                                                // by current, using the same averaged value. Channel
                                                // powers and currents are then logged per controller
                                                // name, and for high-power LEDs also the feedback
                                                // current, difference and enable flags.
                                                ledControllers.LongParallelForEach(l =>
                                                {
                                                    if (ExposureConfiguration.Instance.DosageMode)
                                                    {
                                                        l.OpenLaserByPower(power);
                                                    }
                                                    else
                                                    {
                                                        l.OpenLaserByCurrent(power);
                                                    }
                                                });
                                                Dictionary<string, List<double>> channelEnergy = new Dictionary<string, List<double>>();
                                                Dictionary<string, List<double>> channelCurrent = new Dictionary<string, List<double>>();
                                                ledControllers.ForAll(l => { channelEnergy.Add(l.Name, l.CurrentChannelPower); channelCurrent.Add(l.Name, l.CurrentChannelCurrent); });
                                                Info(table.Name, channelEnergy.Aggregate("通道输出功率:", (s, t) => s + string.Format(t.Key + ":[" + string.Join(",", t.Value.Select(c => string.Format("{0:F2}", c))) + "]-")).TrimEnd('-'));
                                                Info(table.Name, channelCurrent.Aggregate("通道输出电流:", (s, t) => s + string.Format(t.Key + ":[" + string.Join(",", t.Value.Select(c => string.Format("{0:F2}", c))) + "]-")).TrimEnd('-'));

                                                if (ledControllers.All(c => c is IHighPowerLedController))
                                                {
                                                    var highPowerLedControllers = ledControllers.Select(c => c as IHighPowerLedController);
                                                    Dictionary<string, List<double>> channelEnergyInController = new Dictionary<string, List<double>>();
                                                    Dictionary<string, List<double>> channelEnergyDiff = new Dictionary<string, List<double>>();
                                                    Dictionary<string, List<bool>> channelEnable = new Dictionary<string, List<bool>>();
                                                    highPowerLedControllers.ForAll(l => { channelEnergyInController.Add(l.Name, l.CurrentChannelCurrentInController); channelEnergyDiff.Add(l.Name, l.CurrentChannelCurrentDiff); channelEnable.Add(l.Name, l.CurrentChannelEnable); });
                                                    Info(table.Name, channelEnergyInController.Aggregate("通道反馈电流:", (s, t) => s + string.Format(t.Key + ":[" + string.Join(",", t.Value.Select(c => string.Format("{0:F2}", c))) + "]-")).TrimEnd('-'));
                                                    Info(table.Name, channelEnergyDiff.Aggregate("通道电流差值:", (s, t) => s + string.Format(t.Key + ":[" + string.Join(",", t.Value.Select(c => string.Format("{0:F2}", c))) + "]-")).TrimEnd('-'));
                                                    Info(table.Name, channelEnable.Aggregate("通道反馈使能:", (s, t) => s + string.Format(t.Key + ":[" + string.Join(",", t.Value.Select(c => c.ToString())) + "]-")).TrimEnd('-'));
                                                }
                                            }
                                            else
                                            {
                                                laserControllers.LongParallelForEach(l =>
                                                {
                                                    if (ExposureConfiguration.Instance.DosageMode)
                                                    {
                                                        l.OpenLaserByPower(power);
                                                    }
                                                    else
                                                    {
                                                        l.OpenLaserByCurrent(power);
                                                    }
                                                });
                                            }
                                            // A 100 ms pause follows the opening before the open
                                            // trace is closed.
                                            System.Threading.Thread.Sleep(100);
                                            TraceEnd(table.Name, "openlaser", "激光器打开完毕");
                                        }, "openlaserbystrip");
                                        ZennenexContext.Set(table.Name, "openlaserbystrip", handle);
                                        int index = 0;
                                        TraceBegin(table.Name, "条带打印", "开始计算条带打印CT耗时...");
                                        table.ExposureStartTime = DateTime.Now;
                                        // Groups print in order, and the last one is flagged by
                                        // comparing it with LastOrDefault. index++ is applied
                                        // after the division, so the first group reports 20; with
                                        // 4 groups, 70 / 4 = 17 gives 20, 37, 54 and 71. A false
                                        // PrintStrip stops printing and the round fails.
                                        foreach (var stripGroup in stripResult)
                                        {
                                            if (ExposureService.Instance.PrintStrip(table, stripGroup, stripResult.LastOrDefault().Equals(stripGroup)))
                                                ProcessStatus(20 + 70 / stripResult.Count * index++, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Print);
                                            else
                                            {
                                                stripFailed = true;
                                                break;
                                            }
                                        }

                                        if (!stripFailed)
                                        {
                                            // Laser produce info is stored only after a full
                                            // print. It holds each controller's current power, its
                                            // name, and the first sensor's value, or -1 when the
                                            // controller has no sensor.
                                            table.ExposureEndTime = DateTime.Now;
                                            TraceEnd(table.Name, "条带打印", "条带打印总CT耗时");
                                            ZennenexContext.Set(table.Name, "laserProduceInfos",
                                                laserControllers.Select(c => new LaserInfo()
                                                {
                                                    power = c.CurrentPower,
                                                    LaserName = c.Name,
                                                    Tem = c.Sensors.FirstOrDefault() != null ? c.Sensors.FirstOrDefault().Value : -1
                                                }).ToList());
                                        }
                                    }
                                    finally
                                    {

                                        // The finally runs on success, failure and exceptions
                                        // alike. Closing the lasers, resetting and floating the
                                        // DLPs and restoring the Encoder trigger run in the
                                        // background. The handle is stored without a table key as
                                        // 'dlpResetHandle', which the next 检查DLP of any table
                                        // awaits.
                                        var closeLaserHandle = ZennenexHandle.StartNew(() =>
                                                {
                                                    TraceBegin(table.Name, "closelaser", "关闭激光器...");
                                                    // Every ILaserController plugin is closed, not only
                                                    // the ones opened for this print.
                                                    PluginHelper.QueryPlugins<ILaserController>().LongParallelForEach(l => l.CloseLaser());
                                                    TraceEnd(table.Name, "closelaser", "激光器关闭完成");
                                                    var dlpController = PluginHelper.QueryPlugin<IDlpController>();
                                                    dlpController.Reset();
                                                    dlpController.Float();
                                                    dlpController.SetTrigerSource(TriggerSource.Encoder);
                                                });
                                        ZennenexContext.Set("dlpResetHandle", closeLaserHandle);

                                        // With a fixed exposure X, X is sent ahead to the next
                                        // scan-start X published by the first other enabled table,
                                        // or by this table when it is alone. A value of 0 leaves X
                                        // where it is.
                                        if (SystemConfiguration.Instance.ExposureXPos != ExposureXPos.Movable)
                                        {
                                            var otherTable = tables.Where(c => c.Name != table.Name).ToList().FirstOrDefault();
                                            double nextScanStartX = 0;
                                            if (otherTable != null)
                                            {
                                                nextScanStartX = ZennenexContext.GetNextMoveLocation<double>(otherTable.Name, "XmoveToExposureStartPos");
                                            }
                                            else
                                            {
                                                nextScanStartX = ZennenexContext.GetNextMoveLocation<double>(table.Name, "XmoveToExposureStartPos");
                                            }
                                            if (nextScanStartX != 0)
                                            {
                                                table.CoordExpose.X.BeginMoveTo(nextScanStartX);
                                            }
                                        }
                                    }

                                    // An exception from this step skips this line and goes to the
                                    // handlers below; only a false PrintStrip leads to 失败.
                                    table.Step = stripFailed ? "失败" : "曝光结束";
                                }
                                break;
                            case "曝光结束":
                                {
                                    UpdateSeqTime(dicSeqTime, "条带打印到曝光结束", stopWatch);
                                    table.PrintProecess = PrintProecess.Print_Done;
                                    // RecordJobInfo gets the results, the strip motion keys, and
                                    // the matrices gathered before scaling.
                                    var alignmentResults = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult").Select(c => c.Value);
                                    RecordJobInfo(table, alignmentResults ?? new List<AlignmentResult>(),
                                        ZennenexContext.Get<IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>>(table.Name, "stripResult").Select(c => c.Key),
                                        matrixRealInFixedMeasure);
                                    // Only Once mode updates the counts. Printed grows by the
                                    // number of distinct first rectangles among the alignment
                                    // keys, so keys (A,X), (A,Y) and (B,X) add 2. The layer and
                                    // the job are then saved.
                                    if (SystemConfiguration.Instance.RunMode == RunMode.Once)
                                    {
                                        var pr = ZennenexContext.Get<IDictionary<(RectD, RectD), AlignmentResult>>(table.Name, "alignmentResult");
                                        var currentCount = 0;

                                        if (pr != null)
                                        {
                                            currentCount = pr.Select(ar => ar.Key.Item1)
                                                     .Distinct()
                                                     .Count();

                                            JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed += currentCount;
                                        }

                                        JobProviderService.Instance.Layers[table.CurrentLayserSide].LastPrint = DateTime.Now;
                                        DBHelper.JobSystem.Update(JobProviderService.Instance.Layers[table.CurrentLayserSide]);
                                        JobProviderService.Instance.CurrentJob.LastModify = DateTime.Now;
                                        DBHelper.JobSystem.Update(JobProviderService.Instance.CurrentJob);
                                        UpdateAlreadyPrinted?.Invoke();
                                        // Produce capacity counts only outer-side prints, using
                                        // the same distinct-region count.
                                        if (table.CurrentLayserSide == LayerSide.Outer)
                                            ZennenexContext.UpdateProduceCapacity(currentCount);
                                        Zennenex.Kernal.Utity.Cache.Set(table.Name + "LayerNum", Zennenex.Kernal.Utity.Cache.Get<int>(table.Name + "LayerNum", 0));
                                    }
                                    // Double-sided work flips the side first, so the copy check
                                    // below looks at the side printed next. The cycle goes to 退出
                                    // while that side's Printed is below Copies, and to 超数
                                    // otherwise.
                                    if (table.WorkMode == WorkMode.DoubleSided)
                                    {
                                        table.CurrentLayserSide = table.CurrentLayserSide.Reversal();
                                    }
                                    if (JobProviderService.Instance.Layers[table.CurrentLayserSide].Printed < JobProviderService.Instance.CurrentJob.Copies)
                                    {
                                        table.Step = "退出";
                                    }
                                    else
                                    {
                                        table.Step = "超数";
                                    }
                                    ProcessStatus(100, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Print);
                                    // From here on FirstRound stays false, which enables the
                                    // cached scan-start Y in later rounds.
                                    table.FirstRound = false;
                                }
                                break;
                            case "超数":
                                MessWaitConfirm(table, "警告", string.Format("当前料号{0}面已做完", table.CurrentLayserSide), false);
                                // copiesReached lets 结束 end the loop after the normal exit steps
                                // have run.
                                copiesReached = true;
                                table.Step = "退出";
                                break;
                            case "失败":
                                // 失败 and 取消曝光 both report 0% and set their state before 退出, which
                                // reports NG for either one when online.
                                ProcessStatus(0, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Failed);
                                table.PrintProecess = PrintProecess.Failed;
                                table.Step = "退出";
                                break;
                            case "取消曝光":
                                table.PrintProecess = PrintProecess.Cancel;
                                ProcessStatus(0, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Cancel);
                                table.Step = "退出";
                                break;
                            case "退出":
                                // Online, 退出 waits until DownMachineStatus is Normal; until then
                                // Step stays put and the step is retried on each pass.
                                if (!OnlineConfiguration.Instance.OnlineMode || OnlineConfiguration.Instance.OnlineMode && table.DownMachineStatus == DownMachineStatus.Normal)
                                {
                                    // The strip handles get up to 30000 ms together before the CAM
                                    // provider, reached through the load handle's Result, is
                                    // disposed.
                                    var loadCamHandle = ZennenexContext.Get<ZennenexHandle<ICamProvider>>(table.Name, "loadCamHandle");
                                    if (loadCamHandle != null)
                                    {
                                        var stripResult = ZennenexContext.Get<IDictionary<MotionExposureArgs, IReadOnlyList<StripInfo>>>(table.Name, "stripResult");
                                        if (stripResult != null)
                                        {
                                            ZennenexHandle.WaitAll(from m in stripResult
                                                                from d in m.Value
                                                                select d.Handle, 30000);
                                        }
                                        loadCamHandle.Result?.Dispose();
                                    }
                                    var xAxis2 = table.CoordExpose.X;
                                    var yAxis2 = table.CoordExpose.Y;
                                    // Both axes go to full speed for the return. The grating flags
                                    // are turned back on when the door is disabled or the door
                                    // controller is not Normal.
                                    xAxis2.SetMaxVelocity();
                                    yAxis2.SetMaxVelocity();
                                    var posY = table.LoadPcbLocation.Y;
                                    if (!SystemConfiguration.Instance.DoorEnable || PluginHelper.QueryPlugin<IDoorController>().Status != DoorStatus.Normal)
                                    {
                                        table.CoordExpose.X.ActiveSaftyGrating = true;
                                        table.CoordExpose.Y.ActiveSaftyGrating = true;
                                    }

                                    // The table moves to its load position and blocks until it
                                    // arrives: both axes through MoveExposure when X is movable,
                                    // and only Y otherwise.
                                    if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Movable)
                                        CoordinatePositionHelper.MoveExposure(table.Name, table.LoadPcbLocation).WaitDone(-1);
                                    else
                                    {
                                        CoordinatePositionHelper.MoveExposure_Y(table, posY).WaitDone(-1);
                                    }

                                    UpdateSeqTime(dicSeqTime, "退出到平台移动到上料位", stopWatch);
                                    // Online, unless a stop was requested, the result is logged as
                                    // NG for Cancel or Failed and OK otherwise, and TableStepState
                                    // is raised. The door then opens and, with ValveAuto, every
                                    // switch controller turns this table's vacuum off.
                                    if (!table.boolStop && OnlineConfiguration.Instance.OnlineMode)
                                    {
                                        string result = table.PrintProecess == PrintProecess.Cancel || table.PrintProecess == PrintProecess.Failed ? "NG" : "OK";
                                        Info(table.Name, $@"曝光结果为：{result}-板子编号为：{table.BoardIndex}");
                                        TableStepState?.Invoke(table, "连线结束");
                                    }
                                    OpenDoor(table, true);

                                    PluginHelper.QueryPlugins<ISwitchController>().AsParallel().ForAll(c =>
                                    {
                                        if (JudgeConfiguration.Instance.ValveAuto)
                                        {
                                            c?.OpenSwitch(SwitchType.Vacuum, table.Name, false);
                                            c?.OpenSwitch(SwitchType.Vacuum2, table.Name, false);
                                        }
                                    });
                                    table.Step = "结束";
                                }
                                break;
                            case "结束":
                                // The timing log lists each segment with one decimal, for example
                                // '启动到检查层信息:3.4s'. The shared door handle is awaited, this table's
                                // context entries are cleared, and Step returns to 开始 for the next
                                // round.
                                UpdateSeqTime(dicSeqTime, "曝光结束到流程结束", stopWatch);
                                Dump(table.Name, dicSeqTime.Aggregate("CT时序分布 → \r\n", (s, t) => s + string.Format("{0}:{1:F1}s\r\n", t.Key, t.Value.TotalSeconds)));
                                ZennenexContext.Get<ZennenexHandle>("openDoorHandle")?.WaitDone(-1);
                                ZennenexContext.Clear(table.Name);
                                table.Step = "开始";
                                // The loop ends once copies are reached, or in
                                // RunMultipleCardAndStop_And_ClearPlat mode. That mode also pauses
                                // the loop, stops the cycle stopwatch and marks the machine
                                // Stopped. CT is stopped and reported in every case.
                                if (copiesReached)
                                    table.IsWhileContinue = false;
                                if (SystemConfiguration.Instance.RunMode == RunMode.RunMultipleCardAndStop_And_ClearPlat)
                                {
                                    table.IsWhileContinue = false;
                                    table.IsIfContinue = false;
                                    table.stopWatch.Stop();
                                    table.MachineStatus = MachineStatus.Stopped;
                                    table.boolStop = false;
                                }
                                table.CT.Stop();
                                TableCTUpdate(table);
                                break;
                            // An unknown Step does nothing, so the loop idles on it.
                            default:
                                break;
                        }
                        // Step is logged only when it changes, so a waiting step does not repeat
                        // the log line on every pass.
                        if (table.Step != table.LastStepDump)
                        {
                            table.LastStepDump = table.Step;
                            Dump(table.Name, RX.GetString("ZENNENEX_SERVICE_EXPOSURE_STEP_INFO", table.Step));
                        }
                    }
                    catch (ExposureWorkflowException ex)
                    {
                        // Workflow, alignment and coordinate errors each show a warning and raise
                        // alarm 7016 with level Stop and release Reset for this table.
                        string message = ex.Message;
                        CustomMessageBox.Warn(message);
                        RaiseAlarm(7016, "曝光错误" + message, AlarmLevel.Stop, AlarmRelease.Reset, table);
                    }
                    catch (AlignmentServiceException ex)
                    {
                        string message = ex.Message;
                        CustomMessageBox.Warn(message);
                        RaiseAlarm(7016, "对位系统出错:" + message, AlarmLevel.Stop, AlarmRelease.Reset, table);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is the only handled case that moves the table on: 取消曝光
                        // reports the cancel and leads to 退出.
                        table.Step = "取消曝光";
                        table.PrintProecess = PrintProecess.Cancel;
                        RaiseAlarm(7016, "取消曝光", AlarmLevel.Stop, AlarmRelease.Reset, table);
                    }
                    catch (CoordinateConverterException ex)
                    {
                        CustomMessageBox.Warn(ex.Message);

                        RaiseAlarm(7016, "对位点不在范围内:" + ex.Message, AlarmLevel.Stop, AlarmRelease.Reset, table);
                    }

                    catch (Exception ex)
                    {
                        // For an AggregateException, such as one from Parallel.ForEach, every
                        // inner message is joined with a newline; other exceptions use their own
                        // message. boolChangeStartOrEnd is set only in this handler.
                        string caption = RX.GetString("ZENNENEX_SERVICE_EXPOSURE_MODEL_ERROR");
                        string message = "";
                        if (ex is System.AggregateException)
                        {
                            var aggregateException = ex as AggregateException;
                            for (int i = 0; i < aggregateException.InnerExceptions.Count; i++)
                            {
                                message += aggregateException.InnerExceptions[i].Message + "\n";
                            }
                        }
                        else { message = ex.Message; }
                        CustomMessageBox.Error(message, caption);
                        Error(table.Name, caption, ex);
                        Log.Error(this, "主流程错误", ex);
                        table.boolChangeStartOrEnd = true;
                        RaiseAlarm(7016, "流程未知错误:" + caption, AlarmLevel.Stop, AlarmRelease.Reset, table);
                    }
                }
                // The 2 ms sleep paces every pass, including waiting steps and the paused state.
                System.Threading.Thread.Sleep(2);
            }
            // Whatever state the loop ended in, the grating flags are turned on, the table returns
            // to its load position and the door opens.
            table.CoordExpose.X.ActiveSaftyGrating = true;
            table.CoordExpose.Y.ActiveSaftyGrating = true;
            if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.Movable)
                CoordinatePositionHelper.MoveExposure(table.Name, table.LoadPcbLocation).WaitDone(-1);
            else
                CoordinatePositionHelper.MoveExposure_Y(table, table.LoadPcbLocation.Y).WaitDone(-1);
            OpenDoor(table, true);
            // A final 0% Cancel status is sent only while the cycle stopwatch still exists; the
            // stopwatch is cleared afterwards.
            if (table.stopWatch != null)
            {
                ProcessStatus(0, table.stopWatch.ElapsedMilliseconds / 1000.0, table, PrintProecess.Cancel);
            }
            table.stopWatch = null;
            // IsRunning false and the set waitHandle mark this run as over. Print status is turned
            // off when this is the only table, or when no other table, enabled or not, is still
            // running.
            table.IsRunning = false;
            table.waitHandle.Set();
            var otherTables = TableManager.Instance.Tables.Where(c => c.Name != table.Name);
            if (otherTables.Count() == 0)
            {
                ChangePrintStatus(false);
            }
            else
            {
                if (otherTables.All(c => c.IsRunning == false))
                {
                    ChangePrintStatus(false);
                }
            }
            table.CT = null;
        }
    }
}

/*
 * Holds four pieces of the print workflow: a burn-in loop that repeatedly prints with randomised
 * alignment, a 1D-mapping helper, and handlers for calibration-flow, alarm and switch events. The
 * burn-in task runs each enabled table in parallel and loops while the table's IsWhileContinue
 * flag stays set. The alarm handler clears that flag at level C, and the switch handler can raise
 * such an alarm when a fan reads closed. Per-table state passes between steps through
 * ZennenexContext keys named after the table, and is cleared at the end of each loop pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Zennenex.Cam.Common.Logic.CamProvider;
using Zennenex.CommonUI.Winform;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Entities.Alarm;
using Zennenex.Entities.ZennenexDevice;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Entities.ZennenexJob;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Thread;
using Zennenex.MsgQueue;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Localization;
using Zennenex.Product.Plugin;
using Zennenex.Service;
using Zennenex.Service.Plugin;
using Zennenex.Services.Alarm;
using Zennenex.Services.Alignment;
using Zennenex.Services.Environment;
using Zennenex.Services.Exposure;
using Zennenex.Services.Job;

namespace Zennenex.Services.Workflow
{
    public partial class PrintWorkflow : ServiceBase
    {
        public void Test()
        {
            // Declining clears IsWhileContinue on every table, so no loop starts, and returns
            // before any task is created.
            if (!CustomMessageBox.AskQuestion("该选项是测试内存烧机的，确认是否要使用"))
            {
                TableManager.Instance.Tables.ForAll(c => c.IsWhileContinue = false);
                return;
            }
            // The task is kept in the shared task field and is started only at the end of the
            // method, after it is fully built.
            task = new Task(() =>
            {
                var cancel = default(System.Threading.CancellationToken);
                IDictionary<RectD, List<RuntimeMarkInfo>> regionMarks = new Dictionary<RectD, List<RuntimeMarkInfo>>();
                var dlpController = PluginHelper.QueryPlugin<IDlpController>();
                // The count is shared by every parallel table body, which is why it is incremented
                // with Interlocked below.
                int printedBoard = 0;
                TableManager.Instance.Tables.Where(c => c.Enable).LongRuningParallelForEach(table =>
                {//每一块平台真正开始的位置
                    table.IsRunning = true;
                    try
                    {
                        // Each pass prints one board on the table's current layer side. The loop
                        // ends when another handler, such as a level-C alarm, sets IsWhileContinue
                        // to false, or when any step throws.
                        while (table.IsWhileContinue)
                        {
                            // The context name joins the job name, the name of the current layer
                            // and the table name, so each table and side gets its own context.
                            ZennenexContext.Initialize($"{JobProviderService.Instance.CurrentJob.Name}_{JobProviderService.Instance.Layers[table.CurrentLayserSide].Name}_{table.Name}", table.Name);
                            var objText = JobProviderService.Instance.Geoms[JobProviderService.Instance.Layers[table.CurrentLayserSide]];
                            var stopWatch = Stopwatch.StartNew();
                            var camProvider = ZennenexCamPool.LoadCamData(objText.ObjFilePath);
                        Console.WriteLine($"ZENNENEX {table.CurrentLayserSide}面加载耗时{stopWatch.Elapsed.TotalMilliseconds}ms");
                        Debugger.Log(0, null, $"ZENNENEX {table.CurrentLayserSide}面加载耗时{stopWatch.Elapsed.TotalMilliseconds}ms");
                            this.DeviceCheck(table);
                            this.CalculateDefaultCam2WorldMatrices(table);

                            // Real region alignment is computed without marks, and its matrices
                            // only serve as the base for the random perturbation below.
                            var alignRst = AlignmentService.Instance.RegionAlignmentWorkingWithoutAlignmentWithPart(table, out regionMarks);
                            Random random = new Random();
                            var fakeRst = alignRst.ToDictionary(rt => rt.Key, rt =>
                            {
                                double offsetX = random.Next(1, 100) / 100.0;
                                double rotation = random.Next(1, 10) / 100.0;
                                double offsetY = random.Next(1, 100) / 100.0;
                                double scaleX = random.Next(1, 10) / 10000.0;
                                double scaleY = random.Next(1, 10) / 10000.0;
                                System.Console.WriteLine($"scale X:{scaleX} Y:{scaleY}");
                                // The fake alignment offsets X and Y by 0.01 to 0.99, rotates by
                                // 0.01 to 0.09 and scales each axis by 1.0001 to 1.0009. For
                                // example, offsetX=0.5, offsetY=0.2, rotation=0.03 and
                                // scaleX=0.0004 give offset (0.5, 0.2), scale 1.0004 and rotation
                                // 0.03.
                                var mat = rt.Value.Item1.Offset(new VectorD(offsetX, offsetY)).Scale(1 + scaleX, 1 + scaleY).Rotate(rotation);
                                // When a region has marks, they are copied into a new read-only
                                // list; a null mark set stays null.
                                return new AlignmentResult(mat, rt.Value.Item2 == null ? null : rt.Value.Item2.ToList().AsReadOnly());
                            });

                            this.DlpCheck(table);
                            var masks = ExposureService.Instance.CalculateStripArgs(table);
                            var rects = fakeRst.Where(ar => ar.Value.Matrix != null).Select(r => r.Key.Item2).ToArray();
                            var mats = fakeRst.Where(ar => ar.Value.Matrix != null).Select(r => r.Value.Matrix).ToArray();
                            stopWatch.Restart();
                            // The CAM data is transformed in place with one matrix per region key,
                            // and the timer measures only this step.
                            camProvider.Transform(fakeRst.ToDictionary(c => c.Key, c => c.Value.Matrix));
                            Console.WriteLine($"TZTEK转图总耗时{stopWatch.Elapsed.TotalMilliseconds}ms");
                            Debugger.Log(0, null, $"TZTEK转图总耗时{stopWatch.Elapsed.TotalMilliseconds}ms");
                            var camHandle = new ZennenexHandle<ICamProvider>("loadcam");
                            camHandle.Result = camProvider;
                            // The handle and the alignment result are stored under fixed keys for
                            // this table, so exposure steps that read the context see this pass's
                            // data.
                            ZennenexContext.Set<ZennenexHandle<ICamProvider>>(table.Name, "loadCamHandle", camHandle);
                            ZennenexContext.Set<Dictionary<(RectD, RectD), Services.Alignment.AlignmentResult>>(table.Name, "alignmentResult", fakeRst);
                            ExposureService.Instance.AppendAuxiliaryText(table);
                            stopWatch.Restart();
                            // ResistCompensate is divided by 1000 before it is passed on; for
                            // example, 25 becomes 0.025. WaitDone blocks until rasterising ends,
                            // so the CAM data is still in use until the Dispose on the next line.
                            dlpController.ProcessStrips(camProvider, masks.SelectMany(m => m.Value), JobProviderService.Instance.CurrentJob.ResistCompensate / 1000d).WaitDone();
                            Console.WriteLine();
                            Debugger.Log(0, null, $"TZTEK栅格化总耗时{stopWatch.Elapsed.TotalMilliseconds}ms");
                            camProvider.Dispose();

                            // The DLP controller is reset and floated after every board, so the
                            // next pass starts from the same controller state.
                            dlpController.Reset();
                            dlpController.Float();
                            // Only TurnoverSM mode alternates sides, so the next pass loads the
                            // geometry of the opposite layer; other modes repeat the same side.
                            if (table.WorkMode == WorkMode.TurnoverSM)
                            {
                                table.CurrentLayserSide = table.CurrentLayserSide.Reversal();
                            }
                            // Both the shared context and this table's context are cleared, so
                            // nothing set in this pass carries over into the next.
                            ZennenexContext.Clear();
                            ZennenexContext.Clear(table.Name);
                            System.Threading.Interlocked.Increment(ref printedBoard);
                            Debugger.Log(0, null, $"ZENNENEX print {printedBoard}");
                            Console.WriteLine($"print {printedBoard}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception ends the loop only for this table, after a warning dialog;
                        // the other tables keep running.
                        CustomMessageBox.Warn(ex.Message);
                    }
                    finally
                    {
                        // Runs on every exit path, so IsRunning is false once the loop has stopped
                        // for any reason.
                        table.IsRunning = false;
                    }
                }, cancel);

            });
            task.Start();
        }
        /// <summary>
        /// Each coordinate first computes its ideal position. With the exposure X position set to
        /// OutFrame, the X axis of the first table's exposure coordinate then starts moving to that
        /// table's exposure base X position.
        /// </summary>
        public void Run1DMapping()
        {
            foreach (var coord in CoorManager.Instance.Coordinates)
            {
                coord.GetIdealPos();
            }
            if (SystemConfiguration.Instance.ExposureXPos == ExposureXPos.OutFrame)
            {
                var table = TableManager.Instance.Tables.FirstOrDefault();
                // When there are no tables, the null-conditional call skips the move.
                table?.CoordExpose.BeginMove(AxisType.X, table.ExposureBaseAxisXPostion);

                
            }
        }
        public void CalibrationFlowRunStateChanged(object sender, Product.Flow.FlowRunStateEventArgs e)
        {
            // Mirrors the calibration flow's running state into calibrationFlowRunning.
            calibrationFlowRunning = e.FlowRunning;
        }
        private void Instance_AlarmAdded(object sender, AlarmAddOrRemovedEventArgs e)
        {
            // Alarms below the current level are ignored. Because of this return, the handler only
            // ever keeps CurrentAlarmLevel the same or raises it.
            if (e.AlarmLevel < CurrentAlarmLevel)
            {
                return;
            }
            // The release level is kept as the highest seen, so a later, lower release never
            // lowers it.
            if (e.AlarmRelease > CurrentAlarmRelease)
            {
                CurrentAlarmRelease = e.AlarmRelease;
            }

            // Levels A, E and Low take no action on the tables; B disables every table; C
            // force-stops; D stops boot, puts every table into EMG and halts all motion.
            switch (e.AlarmLevel)
            {
                case AlarmLevel.A:
                    break;
                case AlarmLevel.B:
                    TableManager.Instance.Tables.ForAll(c => c.MachineStatus = MachineStatus.Disable);
                    break;
                case AlarmLevel.C:
                    // A level-C alarm with no table attached stops every table; otherwise it stops
                    // only the table that raised it. Either way, clearing IsWhileContinue ends
                    // that table's burn-in loop.
                    if (e.table == null)
                    {
                        TableManager.Instance.Tables.ForAll(c =>
                        {
                            c.MachineStatus = MachineStatus.ForceStop;
                            c.IsWhileContinue = false;
                            c.Step = "退出";
                            c.PrintProecess = PrintProecess.Finished;
                        });
                    }
                    else
                    {
                        e.table.MachineStatus = MachineStatus.ForceStop;
                        e.table.IsWhileContinue = false;
                        e.table.Step = "退出";
                        e.table.PrintProecess = PrintProecess.Finished;
                    }
                    break;
                case AlarmLevel.D:
                    StopBoot();
                    TableManager.Instance.Tables.ForAll(c => c.MachineStatus = MachineStatus.EMG);
                    PluginHelper.QueryPlugin<IMotionController>().HaltAll();
                    break;
                case AlarmLevel.E:
                    break;
                case AlarmLevel.Low:
                    break;
            }
            // The tower light is rechecked for every alarm that was not ignored, whatever its
            // level.
            TowerLightService.Instance.CheckMachineStatus(sender, null);
            CurrentAlarmLevel = e.AlarmLevel;
        }

        private void SwitchControl_SwitchControllerStatusChanged(object sender, SwitchControllerStatusChangedEventArgs e)
        {
            // Each table is checked in parallel. Start switches come from the controller's full
            // switch list, while cancel, fan-trigger and fan switches come only from the switches
            // in the event.
            Parallel.ForEach(TableManager.Instance.Tables, c =>
            {
                var switches = PluginHelper.QueryPlugin<ISwitchController>().Switches;
                var starts = switches.Where(s => s.SwitchType == SwitchType.Start && s.PlatformName.Contains(c.Name));
                // A table starts only if it has at least one start switch whose platform name
                // contains the table's name, all of those switches are open, and StartCheck
                // passes. StartCheck runs only when the switch test holds, because the && operator
                // short-circuits.
                if (starts.Count() > 0 && starts.All(s => s.Opened) && StartCheck(c))
                {
                    if (OnlineConfiguration.Instance.OnlineMode)
                    {
                        TableStepState?.Invoke(c, "连线开始");
                    }
                    else
                    {
                        // In offline mode, the step advances only from the waiting state, so a
                        // start press at any other step changes nothing.
                        if (c.Step == "等待启动")
                        {
                            c.Step = "启动";
                        }
                    }
                }

                var cancelSwitches = e.Switches.Where(s => s.SwitchType == SwitchType.ExposeControl && s.PlatformName.Contains(c.Name));
                // Any single open cancel switch for the table is enough to cancel exposure, unlike
                // the start check, which needs all of them.
                if (cancelSwitches.Count() > 0 && cancelSwitches.Any(s => s.Opened))
                {
                    Dump(c.Name, "取消曝光按钮被触发....");
                    c.Step = "取消曝光";
                }

                var fanTriggers = e.Switches.Where(s => s.SwitchType == SwitchType.FanTrigger);
                // The over-time check starts only when every fan-trigger switch in the event is
                // open; these switches are not filtered by table.
                if (fanTriggers.Count() > 0 && fanTriggers.All(s => s.Opened))
                {
                    ZennenexHandle.StartNew(CheckBlowMachineOverTime);
                }

                var fans = e.Switches.Where(s => s.SwitchType == SwitchType.Fan);
                // No new 1009 alarm is raised while one is already active. Each closed fan then
                // raises a level-C alarm and closes every open fan trigger on that fan's platform.
                if (fans.Count() > 0 && AlarmHelper.Instance.CurrentAlarms.All(p => p.ID != 1009))
                {
                    foreach (var fan in fans)
                    {
                        if (!fan.Opened)
                        {
                            RaiseAlarm(1009, fan.PlatformName + "鼓风机报警", AlarmLevel.C, AlarmRelease.C);
                            switches.Where(s => s.SwitchType == SwitchType.FanTrigger && s.PlatformName == fan.PlatformName && s.Opened).ForAll(b => b.Open(false));
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Three checks run in order, each throwing on failure: the A-side record for a B-side
        /// CrossAB job, power to controlled equipment, and the MQTT connection when sync is on. The
        /// first failure shows an error dialog and returns false.
        /// </summary>
        private bool StartCheck(ITableConfiguration platform)
        {
            try
            {
                if (platform.CurrentLayserSide == LayerSide.BottomOrB && JobProviderService.Instance.CurrentJob.RegistrationScaleMode == ScaleMode.CrossAB)
                {//如果当前面面B面，并且校准是AB同涨缩，则检查是否进行曝光过A面
                    // When the B side is exposed under CrossAB scaling, a stored A-side alignment
                    // result must exist for this table; a missing or empty result blocks the
                    // start.
                    var h = ZennenexContext.GetAlignment<IDictionary<(RectD, RectD), Services.Alignment.AlignmentResult>>(platform.Name, "Last_alignmentResult_A");
                    if (h == null || !h.Any())
                    {
                        throw new Exception("当前涨缩模式是AB同涨缩，B面曝光，\r\n但是没有A面曝光记录!");
                    }
                }
                if (!EnvironmentControl.Instance.AllPowerOn)
                {
                    throw new Exception("断电管控的设备，未全部上电，请检查环境温湿度是否正常");
                }
                if (OnlineConfiguration.Instance.SynchronizationFunc && !MQTT.Instance.Connected)
                {
                    throw new Exception("连线选项中同步功能开启，但是MQTT未连接");
                }
                return true;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Error(ex.Message);
            }
            return false;
        }
    }
}

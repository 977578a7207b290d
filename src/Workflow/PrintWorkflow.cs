/*
 * Runs the machine's exposure workflow for its tables through one shared instance. StartBoot
 * refuses to start while any table holds an unreleased error or warning, or when the online-mode
 * or coordinate checks fail. Otherwise it flags the enabled tables to continue, applies a
 * calibration compensation type to their coordinates and runs one long-running task that drives
 * each enabled table in parallel; in online mode a second task runs the online flow per table.
 * StopBoot flags every table to leave its loops, then waits in the background for running tables
 * to signal before switching print status off and shutting down the DLP and lasers.
 * ResetMachineStatus clears table alarms only when the current release level and the motion axes
 * allow it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zennenex.Calibration;
using Zennenex.CommonUI.Winform.Coonfiguration;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Entities;
using Zennenex.Kernal.Thread;
using Zennenex.Localization;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Database;
using Zennenex.Product.DlpPattern;
using Zennenex.Product.EditData;
using Zennenex.Product.Plugin;
using Zennenex.Product.ProduceInfo.Configuration;
using Zennenex.Product.Configuration;
using Zennenex.Services.Exceptions;
using Zennenex.Services.Job;
using Zennenex.Services.Recipes;
using Zennenex.Services.ResourceDownload;
using Zennenex.Services.Resources;
using Zennenex.Services.Site;
using Zennenex.Services.TableLog;
using Zennenex.Services.OnlineFlow;
using Zennenex.Kernal.Core;
namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// 曝光流程
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        #region 全局對象

        /// <summary>
        /// 當前穩車流程
        /// </summary>
        private Task task;

        /// <summary>
        /// 當前穩車流程
        /// </summary>
        private Task onlineTask;

        public Action GratingNotReady;
        public Action<bool> PrintStatus;

        public EventHandler<TableEventArgs> LayerSideEventHandler;
        public EventHandler<TableEventArgs> TableCTEventHandler;
        public Action<bool, string> StopButtonState;
        public EventHandler<AlertEventArgs> AlertMessboxEventHandler;

        #endregion 全局對象

        #region 單例

        /// <summary>
        /// 單例
        /// </summary>
        private static readonly PrintWorkflow _instance = new PrintWorkflow();

        /// <summary>
        /// 實例
        /// </summary>
        public static PrintWorkflow Instance => _instance;

        #endregion 單例

        #region 構造函數

        /// <summary>
        /// 構造函數
        /// </summary>
        public PrintWorkflow() : base(RX.GetString("ZENNENEX_SERVICE_EXPOSUREWORKFLOW"))
        {
            
            // In design mode no plugins are queried and no events are hooked. Otherwise switch
            // controller and PLC status changes and added alarms are routed to this instance; a
            // plugin that is not found just leaves its event unhooked.
            if (!Global.DesignMode)
            {
                var switchControl = PluginHelper.QueryPlugin<ISwitchController>(FilterAddonState.Enabled);
                if (switchControl != null)
                {
                    switchControl.SwitchControllerStatusChanged += SwitchControl_SwitchControllerStatusChanged;
                }
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Enabled);
                if(plc != null)
                {
                    plc.OnSwitchControllerStatusChanged += PlcControl_OnSwitchControllerStatusChanged;
                }
                AlarmHelper.Instance.AlarmAdded += Instance_AlarmAdded;
            }
        }

        /// <summary>
        /// Picks flags from the global calibration mode: OneStep gives Laminatek plus
        /// CTCalibration, TwoStep gives DlpLive plus DefectCorrect, and any other mode leaves Raw.
        /// It applies them to every coordinate whose name contains the table name, so a table named
        /// T1 also matches a coordinate named T10.
        /// </summary>
        public void SetCompensate(List<ITableConfiguration> platforms)
        {
            foreach (var table in platforms)
            {
                var compensatetype = CompensateType.Raw;
                if (SystemConfiguration.Instance.Calibmode == CalibMode.OneStep)
                {
                    compensatetype = CompensateType.Laminatek| CompensateType.CTCalibration;
                }
                else if (SystemConfiguration.Instance.Calibmode == CalibMode.TwoStep)
                {
                    compensatetype = CompensateType.DlpLive | CompensateType.DefectCorrect;
                }
                CoorManager.Instance.Coordinates.Where(c => c.Name.Contains(table.Name)).ForAll(c => c.SetCompensateType(compensatetype));

                // The caller's thread blocks for half a second per table, so three tables delay
                // the start by 1.5 s.
                Thread.Sleep(500);
            }
        }
        #endregion 構造函數
        /// <summary>
        /// Reset to Default at each StartBoot.
        /// </summary>
        Zennenex.Product.Alarm.AlarmLevel CurrentAlarmLevel = Zennenex.Product.Alarm.AlarmLevel.Default;
        /// <summary>
        /// Compared against Level2 in ResetMachineStatus and set back to Default after a successful
        /// reset.
        /// </summary>
        Zennenex.Product.Alarm.AlarmRelease CurrentAlarmRelease = Zennenex.Product.Alarm.AlarmRelease.Default;
        private bool blowMachineCheckRunning = false;
        private bool calibrationFlowRunning = false;
        #region 流程

        public ConcurrentDictionary<string, Stopwatch> BledMarkingWatches = new ConcurrentDictionary<string, Stopwatch>();
        /// <summary>
        /// 曝光流程啟動
        /// </summary>
        public void StartBoot()
        {
            // A table left in ErrorRelease or WarningRelease blocks the start; the dialog tells
            // the operator that pressing Stop can clear some non-fatal alarms.
            if (TableManager.Instance.Tables.Any(c => c.MachineStatus == Zennenex.Product.Alarm.MachineStatus.ErrorRelease || c.MachineStatus == Zennenex.Product.Alarm.MachineStatus.WarningRelease))
            {
                CustomMessageBox.Error("存在没有修复的报警,点击Stop可消除部分非致命报警");
                return;
            }
            else
            {
                // A failed online-mode or coordinate check returns before any table flag or alarm
                // level is changed.
                if (!OnlineFlow.OnlineFlow.Instance.CheckOnlineModeConditions())
                    return;

                if(!CoorCheck(TableManager.Instance.Tables.Where(c => c.Enable)))
                {
                    return;
                }
            }

            // These continue flags are set before any task starts; StopBoot clears IsWhileContinue
            // to end the table loops.
            TableManager.Instance.Tables.Where(c => c.Enable).ForAll(c => c.IsWhileContinue = true);
            TableManager.Instance.Tables.Where(c => c.Enable).ForAll(c => c.IsIfContinue = true);

            CurrentAlarmLevel = Zennenex.Product.Alarm.AlarmLevel.Default;
            // Both handles are new on each call; the table loop and both task constructors use
            // cancelableHandle's token.
            var onlineCancelableHandle = new CancelableHandle("OnlineStartBoot");
            var cancelableHandle = new CancelableHandle("StartBoot");
            ZennenexContext.ClearNextMoveLocation();

            // A new task is made only if none exists or no table reports running. Calling this
            // while tables run keeps the old task, though the flags above have already been reset.
            if (task == null || TableManager.Instance.Tables.All(c => !c.IsRunning))
            {
                // Turns print status on, applies compensation, sets the job to running and moves
                // each enabled table to its PCB location one after another before the parallel
                // per-table run starts.
                task = new Task(() =>
                {
                    {
                        try
                        {
                            ChangePrintStatus(true);
                            var ls = TableManager.Instance.Tables.Where(c => c.Enable).ToList();
                            SetCompensate(ls);
                            JobProviderService.Instance.ChangeJobState(Entities.ZennenexJob.JobState.JobRuning);
                            ls.ForAll(c => MoveToPcbLocation(c));
                            // With no enabled tables, a warning that no platform is available is
                            // shown instead, and print status stays on.
                            if (ls.Count > 0)
                                ls.LongRuningParallelForEach(TableStartByCase, cancelableHandle.Token);
                            else
                                MessWaitConfirm(null, "警告", "没有平台可以使用", false, 0);
                        }
                        catch (JobServiceException ex)
                        {
                            // Any failure, job-service or other, stops the whole workflow and
                            // shows the message.
                            StopBoot();
                            CustomMessageBox.Warn(ex.Message);
                        }
                        catch (Exception ex)
                        {
                            StopBoot();
                            CustomMessageBox.Warn(ex.Message);
                        }
                    }
                }, cancelableHandle.Token, TaskCreationOptions.LongRunning);
                // The task is created cold and hinted as long-running, so it only runs once Start
                // is called here.
                task?.Start();
            }
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                // Same guard as the main task, applied to onlineTask, so the online flow is not
                // started twice while tables run.
                if (onlineTask == null || TableManager.Instance.Tables.All(c => !c.IsRunning))
                {
                    onlineTask = new Task(() =>
                    {
                        {

                            try
                            {
                                var ls = TableManager.Instance.Tables.Where(c => c.Enable).ToList();

                                // Runs OnlineFlow's OnlineRun for each enabled table in parallel,
                                // beside the main table loop.
                                if (ls.Count > 0)
                                    ls.LongRuningParallelForEach(OnlineFlow.OnlineFlow.Instance.OnlineRun, onlineCancelableHandle.Token);
                                else
                                    MessWaitConfirm(null, "警告", "没有平台可以使用", false, 0);
                            }
                            catch (JobServiceException ex)
                            {
                                StopBoot();
                                CustomMessageBox.Warn(ex.Message);
                            }
                            catch (Exception ex)
                            {
                                StopBoot();
                                CustomMessageBox.Warn(ex.Message);
                            }
                        }
                    }, cancelableHandle.Token, TaskCreationOptions.LongRunning);
                    onlineTask?.Start();
                }
            }
        }

        /// <summary>
        /// 曝光流程停止
        /// </summary>
        public void StopBoot()
        {

            try
            {
                // The step text, meaning exit, and boolStop are set on every table, enabled or
                // not, on the caller's thread, so loops see them before the wait below.
                TableManager.Instance.Tables.LongParallelForEach(c =>
                {
                    c.Step = "退出";
                    c.boolStop = true;
                });
                TableManager.Instance.Tables.LongParallelForEach(c =>
                      {
                          c.IsWhileContinue = false;
                      });

                // WaitOne has no timeout, so shutdown waits for each enabled running table to
                // signal, one after another. Only then is print status turned off, every table
                // marked not running, the DLP reset and floated and enabled lasers closed. The
                // finally re-enables the stop button even if a step throws.
                ZennenexHandle.StartNew(() => 
                    {
                    try
                    {
                        //等待所有线程退出
                        TableManager.Instance.Tables.Where(c => c.Enable).Where(c => c.IsRunning == true).ForAll(c => c.waitHandle.WaitOne());
                        ChangePrintStatus(false);
                        TableManager.Instance.Tables.ForAll(c => c.IsRunning = false);
                        PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.Enabled)?.Reset();
                        PluginHelper.QueryPlugin<IDlpController>(FilterAddonState.Enabled)?.Float();
                        PluginHelper.QueryPlugins<ILaserController>(FilterAddonState.Enabled).ForAll(l => l.CloseLaser());
                    }
                    finally
                    {
                        EnableStopButton?.Invoke(this, null);
                    }
                }, "shut down dlp");
                // The job is marked ready right away on the caller's thread, without waiting for
                // the background shutdown.
                JobProviderService.Instance.ChangeJobState(Entities.ZennenexJob.JobState.JobReady);
            }
            catch (Exception ex)
            {
                // Only failures raised on this thread show here; exceptions inside the background
                // handle are not caught by this block.
                CustomMessageBox.Warn(ex.Message);
            }
            finally
            {

            }
        }

        #endregion 流程

        #region 方法
        public void ResetMachineStatus()
        {
            // This relies on enum order: releases at or below Level2 can be cleared in software.
            if (CurrentAlarmRelease <= Zennenex.Product.Alarm.AlarmRelease.Level2)
            {
                var motion = PluginHelper.QueryPlugin<IMotionController>(FilterAddonState.Enabled);
                // If an initialized motion controller has any axis without servo or not homed, the
                // reset is refused. The warning tells the operator to release the emergency stop,
                // press ready, wait at least 15 s and restart the software; the stop button is
                // re-enabled. If there is no motion controller, or it is not initialized, this
                // check is skipped.
                if (motion != null && motion.Initialized && motion.Axes.Any(c => !c.GetAxisState().HasFlag(MotionState.ServoActive) || !c.Homed))
                {
                    CustomMessageBox.Warn("解除该报警请先旋开急停按钮并按下准备按钮至少等待15S后重启软件!");
                    EnableStopButton?.Invoke(this, null);
                    return;
                }
                // Clears every table's status, then the release level, and resets the stop button
                // with the label meaning stop.
                TableManager.Instance.Tables.ForAll(c => c.ResetMachinStatus());
                CurrentAlarmRelease = Zennenex.Product.Alarm.AlarmRelease.Default;

                StopButtonState?.Invoke(false,"停止");
            }
            else
            {
                // ReLight and ReStart both ask for a power-off restart; other levels above Level2
                // show nothing.
                if(CurrentAlarmRelease == Zennenex.Product.Alarm.AlarmRelease.ReLight)
                    CustomMessageBox.Error("当前报警需要断电重启");
                if(CurrentAlarmRelease == Zennenex.Product.Alarm.AlarmRelease.ReStart)
                    CustomMessageBox.Error("当前报警需要断电重启");
            }

        }
        #endregion
    }
}

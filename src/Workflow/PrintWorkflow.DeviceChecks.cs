/*
 * Implements the device-side steps of the print workflow on the shared PrintWorkflow class. It
 * reacts to PLC alarm switches by pausing or restoring each table's exposure Y axis, and it
 * switches the blower off after the machine has been idle long enough. It opens and closes the
 * door, checks that the needed plugins and coordinate bindings exist before a print, moves a table
 * to its PCB load position and checks vacuum in the background. State is shared through the
 * blowMachineCheckRunning flag, per-table values in ZennenexContext keyed by table name, and each
 * table's Step, which the vacuum check sets to its cancel value on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennenex.Data;
using Zennenex.Data.Manage;
using Zennenex.Entities;
using Zennenex.Entities.Enums;
using Zennenex.Kernal.Json;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common;
using Zennenex.Product;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Product.Workflow;
using Zennenex.Services.Exceptions;
using Zennenex.Utils;
using Zennenex.Calibration;

namespace Zennenex.Services.Workflow
{
    partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Runs for every PLC switch change, handling each table in parallel. It does nothing for
        /// disabled tables or outside online mode, and it acts only when the event carries
        /// CleanPcbRobot_AlarmSwitch entries.
        /// </summary>
        private void PlcControl_OnSwitchControllerStatusChanged(object sender, Plugin.Common.Plugins.PLC.PlcSwitchControllerStatusChangedEventArgs e)
        {
            Parallel.ForEach(TableManager.Instance.Tables, c =>
            {
                if (!c.Enable) return;
                if (OnlineConfiguration.Instance.OnlineMode)
                {
                    // The Where is lazy, so Count and each Any below run the filter over
                    // e.Switches again.
                    var robotSwitches = e.Switches.Where(s => s.SwitchType == Plugin.Common.Plugins.PLC.PlcSwitchType.CleanPcbRobot_AlarmSwitch);
                    if (robotSwitches.Count() > 0)
                    {
                        if (robotSwitches.Any(s => s.Opened))
                        {
                            // An open robot alarm clears IsIfContinue and marks the table down. It
                            // also stops the exposure Y axis with velocity 0, except while the
                            // print process is Action.
                            c.IsIfContinue = false;
                            c.DownMachineStatus = Product.Alarm.DownMachineStatus.Mobile_alarm;
                            if (c.PrintProecess!=Product.Configuration.PrintProecess.Action)
                            {
                                c.CoordExpose.Y.SetVelocity(0, true);
                            }
                            Warn(c.Name,"移栽机报警，禁止" + c.Name + "退出");

                        }
                        if (robotSwitches.Any(s => !s.Opened))
                        {
                            c.DownMachineStatus = Product.Alarm.DownMachineStatus.Normal;
                            if (c.PrintProecess != Product.Configuration.PrintProecess.Action)
                            {
                                // Restores Y to its configured MaxVelocity under the same Action
                                // exception, the reverse of the stop above.
                                c.CoordExpose.Y.SetVelocity(c.CoordExpose.Y.MaxVelocity, true);
                            }
                            c.IsIfContinue = true;
                            Info(c.Name,"移栽机报警解除，恢复" + c.Name + "Y轴速度");
                        }
                    }
                    }
                    

            });
        }

        /// <summary>
        /// Blocks the calling thread while the blower switch is open, polling every 5 seconds. The
        /// stopwatch measures idle time: it restarts whenever any table is running or a calibration
        /// flow runs. For example, with BlowingDisconnectDuration at 10 and every table idle, the
        /// blower is switched off after a little over 10 minutes. Reset leaves the stopwatch
        /// stopped at zero, so if the switch stays open, no further off command is sent until
        /// activity restarts the watch.
        /// </summary>
        private void CheckBlowMachineOverTime()
        {
            // The flag keeps a second call from starting another polling loop while one is active.
            if (this.blowMachineCheckRunning) return;
            var switchController = PluginHelper.QueryPlugin<Plugin.Common.Plugins.Electrolic.Switch.ISwitchController>(FilterAddonState.Enabled);
            var switchInfo = switchController.Switches.Where(c => c.SwitchType == Plugin.Common.Plugins.Electrolic.Switch.SwitchType.BlowMachine).FirstOrDefault();
            try
            {
                this.blowMachineCheckRunning = true;
                if (switchInfo != null && switchInfo.Opened)
                {
                    var stopWatch = new System.Diagnostics.Stopwatch();
                    stopWatch.Start();
                    while (switchInfo.Opened)
                    {
                        if (TableManager.Instance.Tables.Any(c => c.IsRunning) || this.calibrationFlowRunning)
                        {
                            stopWatch.Restart();
                        }
                        if (stopWatch.Elapsed.TotalMinutes > SystemConfiguration.Instance.BlowingDisconnectDuration)
                        {
                            switchController.OpenSwitch(switchInfo.SwitchType, false);
                            stopWatch.Reset();
                        }
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception in the loop does not leave later checks
                // permanently skipped.
                this.blowMachineCheckRunning = false;
            }
        }

        /// <summary>
        /// Does nothing when doors are disabled in configuration or no enabled door controller is
        /// found. Otherwise the handle returned by Open or Close is stored in ZennenexContext under
        /// the table name, with openDoorHandle or closeDoorHandle as the key.
        /// </summary>
        private void OpenDoor(ITableConfiguration table, bool isOpen)
        {
            if (!SystemConfiguration.Instance.DoorEnable) return;
            var doorController = PluginHelper.QueryPlugin<Plugin.Common.Plugins.Door.IDoorController>(FilterAddonState.Enabled);
            if (doorController == null) return;
            if (isOpen)
            {
                var doorHandle = doorController.Open();
                ZennenexContext.Set(table.Name, "openDoorHandle", doorHandle);
            }
            else
            {
                var doorHandle = doorController.Close();
                ZennenexContext.Set(table.Name, "closeDoorHandle", doorHandle);
            }
        }
    }

    //检查设备情况
    partial class PrintWorkflow
    {
        /// <summary>
        /// Pre-print device check for one platform, written in the ITableConfiguration argument. A
        /// missing door plugin (only when doors are enabled) throws ExposureWorkflowException 117.
        /// A missing motion plugin raises alarm 7000 and throws 107, and a missing switch plugin
        /// raises alarm 7001 and throws 108. The checks run in that order, so the first missing
        /// plugin stops the rest.
        /// </summary>
        private void DeviceCheck(ITableConfiguration platform)
        {
            try
            {
                TraceBegin(platform.Name, "deviceCheck", Resources.RX.GetString("ZENNENEX_DEVICE_CHECK_START"));
                // The camera check runs when nothing is cached for the platform or the cached
                // count differs from the number of PcbCarrier coordinates. For example, with 2
                // PcbCarrier coordinates and 1 cached, CoorCameraCheck runs.
                if ((ZennenexContext.GetCoordinate(platform.Name) == null ||
                     ZennenexContext.GetCoordinate(platform.Name).Count() !=
                     CoorManager.Instance.Coordinates.Count(c => c.CoordinateType == Product.CoordinateType.PcbCarrier)))
                {
                    CoorCameraCheck(platform);
                }

                // The cache is rewritten on every call. It uses a substring match on PlatformName,
                // so any coordinate whose platform name contains this table's name is included.
                ZennenexContext.SetCoordinate(platform.Name, CoorManager.Instance.Coordinates.Where(c => c.PlatformName.Contains(platform.Name)));

                if (SystemConfiguration.Instance.DoorEnable)
                {
                    var doors = PluginHelper.QueryPlugins<Plugin.Common.Plugins.Door.IDoorController>(FilterAddonState.Enabled);
                    if (!doors.Any())
                    {
                        var msg = Resources.RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Plugin.Common.Plugins.Door.IDoorController));
                        var raiseException = new ExposureWorkflowException(117, msg);
                        this.Error(platform.Name,msg, raiseException);
                        throw raiseException;
                    }
                }

                var motions = PluginHelper.QueryPlugins<Plugin.Common.Plugins.Motion.IMotionController>(FilterAddonState.Enabled);
                if (!motions.Any())
                {
                    var msg = Resources.RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Plugin.Common.Plugins.Motion.IMotionController));
                    this.RaiseAlarm(7000, msg, AlarmLevel.Error, AlarmRelease.Manual, null);
                    var raiseException = new ExposureWorkflowException(107, msg);
                    this.Error(platform.Name ,msg, raiseException);
                    throw raiseException;
                }

                var switches = PluginHelper.QueryPlugins<Plugin.Common.Plugins.Electrolic.Switch.ISwitchController>(FilterAddonState.Enabled);
                if (!switches.Any())
                {
                    var msg = Resources.RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Plugin.Common.Plugins.Electrolic.Switch.ISwitchController));
                    this.RaiseAlarm(7001, msg, AlarmLevel.Error, AlarmRelease.Manual, null);
                    var raiseException = new ExposureWorkflowException(108, msg);
                    this.Error(platform.Name,msg, raiseException);
                    throw raiseException;
                }

                TraceEnd(platform.Name, "deviceCheck", Resources.RX.GetString("ZENNENEX_DEVICE_CHECK_FINISHED"));

            }
            catch (Exception ex)
            {
                // Every failure, including the plugin exceptions above, is logged under the
                // "coordinateCheck" tag before being rethrown to the caller.
                Log.Error(this, "coordinateCheck", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when every coordinate binding is complete. Otherwise it shows one modal
        /// warning box listing each problem and returns false. list and places are parallel:
        /// list[k] holds the coordinate names missing the item named in places[k].
        /// </summary>
        private bool CoorCheck(IEnumerable<ITableConfiguration> tables)
        {
            List<ICoordinate> coors = new List<ICoordinate>();
            List<List<string>> list = new List<List<string>>();
            List<string> places = new List<string>();
            int i = 0;
            string str = null;
            // Checks all coordinates, including disabled ones, for a missing platform. If any are
            // found, the camera and axis checks below are skipped and only this problem is
            // reported.
            if (CoorManager.Instance.Coordinates.Any(c => c.PlatformName == null))
            {
                list.Add(CoorManager.Instance.Coordinates.Where(c => c.PlatformName == null).Select(d => d.Name).ToList());
                places.Add("平台");
            }
            if (places.Count == 0)
            {
                foreach (var item in tables)
                {
                    // Only enabled coordinates bound exactly to one of the given tables are
                    // gathered for the camera and axis checks.
                    coors.AddRange(CoorManager.Instance.Coordinates.Where(c => c.Enable && c.PlatformName == item.Name).ToList());
                }
                if (coors.Any(c => c.DownCamera == null))
                {
                    list.Add(coors.Where(c => c.DownCamera == null).Select(d => d.Name).ToList());
                    places.Add("底部相机");
                }
                if (coors.Any(c => c.X == null))
                {
                    list.Add(coors.Where(c => c.X == null).Select(d => d.Name).ToList());
                    places.Add("X轴");
                }
                if (coors.Any(c => c.Y == null))
                {
                    list.Add(coors.Where(c => c.Y == null).Select(d => d.Name).ToList());
                    places.Add("Y轴");
                }
                if (coors.Any(c => c.Z == null))
                {
                    list.Add(coors.Where(c => c.Z == null).Select(d => d.Name).ToList());
                    places.Add("Z轴");
                }
            }
            // i advances once per list entry, even for null entries, so it stays aligned with
            // places.
            foreach (List<string> item in list)
            {
                if (item != null)
                {
                    foreach (string coorName in item)
                    {
                        // Axis problems get a longer message that also suggests the axis may be
                        // disabled. Camera and platform problems get the shorter form.
                        if (places[i].Contains("轴"))
                        {
                            str = str + "坐标系【" + coorName + "】未绑定【" + places[i] + "】或对应的【" + places[i] + "】未启用，请检查坐标系选项与轴配置选项！\r\n";
                        }
                        else
                        {
                            str = str + "坐标系【" + coorName + "】未绑定【" + places[i] + "】，请检查坐标系选项！\r\n";
                        }
                    }
                }
                i++;
            }
            // str stays null when no problem was appended, which is the only success signal.
            if (str != null)
            {
                System.Windows.Forms.MessageBox.Show(str, "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// With the exposure X position on the Left, the whole exposure coordinate moves to
        /// LoadPcbLocation, with double.NaN as the third argument. Otherwise only Y moves. Both
        /// paths block until the motion completes.
        /// </summary>
        private void MoveToPcbLocation(ITableConfiguration table)
        {
            if (SystemConfiguration.Instance.ExposureXPos == Entities.ZennenexExposure.ExposureXPos.Left)
            {
                Coordinates.CoordinatePositionHelper.MoveExposure(table.Name, table.LoadPcbLocation, double.NaN).WaitDone();
            }
            else
            {
                double y = table.LoadPcbLocation.Y;
                Coordinates.CoordinatePositionHelper.MoveExposure_Y(table, y).WaitDone();
            }
        }

        /// <summary>
        /// Starts the check at once and returns the handle to wait on. Failure is reported by
        /// setting table.Step to "取消曝光", usually with alarm 7102, rather than by a return value.
        /// </summary>
        private Kernal.Thread.ZennenexHandle CheckVacuum(ITableConfiguration table)
        {
            return Kernal.Thread.ZennenexHandle.StartNew(() =>
            {
                var sensors = PluginHelper.QueryPlugins<Plugin.Common.Plugins.Electrolic.Sensor.ISensorController>(FilterAddonState.Enabled)
                .SelectMany(c => c.Sensors).Where(s => s.SensorType == Entities.Enums.SensorType.VacuumPipe);
                // Any VacuumPipe sensor without a platform aborts the check before any reading.
                // The message lists every unbound sensor.
                if (sensors.Any(c => c != null && string.IsNullOrEmpty(c.PlatformName)))
                {
                    string str = string.Empty;
                    foreach (var sensor in sensors.Where(c => string.IsNullOrEmpty(c.PlatformName)))
                    {
                        str += "压力传感器【" + sensor.Name + "】未绑定平台！\r\n";
                    }
                    MessWaitConfirm(table, "警告", str, false);
                    Info(table.Name,str);
                    table.Step = "取消曝光";
                }
                else
                {
                    var str = string.Empty;
                    // The configured delay always runs before any reading, even when ValveAuto is
                    // off and nothing else follows.
                    System.Threading.Thread.Sleep(JudgeConfiguration.Instance.VaccumDelayTimeMs);
                    if (sensors != null && sensors.Any() && JudgeConfiguration.Instance.ValveAuto)
                    {
                        
                        // Uses the first sensor bound to this table and skips the check if there
                        // is none. A reading above ValveStandard fails: with a standard of 20.000
                        // and a reading of 25.123, the check fails. The message shows a second
                        // Refresh, which may differ from the value that failed.
                        var s=sensors.FirstOrDefault(it => it.PlatformName == table.Name);
                        if (s!=null && s.Refresh() > JudgeConfiguration.Instance.ValveStandard)
                        {
                            str = string.Format("{0} 真空度:{1:F3} Kpa,管控值:{2:F3} Kpa 达不到基准值", table.Name,s.Refresh(), JudgeConfiguration.Instance.ValveStandard);
                            str += OnlineConfiguration.Instance.NeedMeasure ? "\r\n问题解决后再放一张板测量涨缩" : string.Empty;
                            // The confirmation waits up to OnlineAutoNotExpTime before the alarm
                            // is raised and the table step is cancelled.
                            MessWaitConfirm(table, "警告", str, false, OnlineConfiguration.Instance.OnlineAutoNotExpTime);
                            {
                                this.RaiseAlarm(7102, str, AlarmLevel.Error, AlarmRelease.Manual, null);
                                Info(table.Name,str);
                                table.Step = "取消曝光";
                            }
                        }
                    }
                    else if (JudgeConfiguration.Instance.ValveAuto)
                    {
                        var switchController = PluginHelper.QueryPlugins<Plugin.Common.Plugins.Electrolic.Switch.ISwitchController>(FilterAddonState.Enabled).FirstOrDefault();
                        if (switchController.Switches.Any(s => s.SwitchType == (table.TableType == TableType.Table ? Plugin.Common.Plugins.Electrolic.Switch.SwitchType.VacuumValve : Plugin.Common.Plugins.Electrolic.Switch.SwitchType.VacuumValve_Down)))
                        {
                            // A null IsOpen result counts as closed through ?? false, so it also
                            // fails the check.
                            if (!(((table.TableType == Product.TableType.Table) ? switchController?.IsOpen(Plugin.Common.Plugins.Electrolic.Switch.SwitchType.VacuumValve) : switchController?.IsOpen(Plugin.Common.Plugins.Electrolic.Switch.SwitchType.VacuumValve_Down)) ?? false) && JudgeConfiguration.Instance.ValveAuto)
                            {
                                str = table.Name + "真空度达不到基准值";
                                str += OnlineConfiguration.Instance.NeedMeasure ? "\r\n问题解决后再放一张板测量涨缩" : string.Empty;
                                this.RaiseAlarm(7102, str, AlarmLevel.Error, AlarmRelease.Manual, null);
                                Info(table.Name,str);
                                MessWaitConfirm(table, "警告", str, false, OnlineConfiguration.Instance.OnlineAutoNotExpTime);
                                table.Step = "取消曝光";
                            }
                        }
                        else
                        {
                            // Thrown inside the handle's work when the valve switch for this table
                            // type is not configured, so it surfaces to whoever waits on the
                            // handle.
                            throw new Exception("压力传感器不存在");
                        }

                    }
                }
            }, "pre move motion and check valve value.");
        }
    }
}

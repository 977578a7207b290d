/*
 * Runs the online state machine that couples each exposure table to a board transfer machine
 * through the loaded PLC plugin. CheckOnlineModeConditions validates the PLC, switch and job
 * settings and forces the run mode before a run. OnlineRun then loops for a table through the
 * string steps held in Step: it asks for a board, reads the start type, checks upstream job data
 * in OnlineStart, reports the result in OnlineEnd and waits for unloading. Step is shared between
 * that loop and Instance_TableStepState, which PrintWorkflow raises, so the loop leaves its
 * waiting steps only when that handler writes a new step. NG board numbers are kept in the Cache
 * as a comma-joined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zennenex.Plugin.Common.Plugins;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Plugin;
using Zennenex.Product.Configuration;
using Zennenex.Kernal.Logs;
using Zennenex.Product;
using Zennenex.Kernal.Utity;
using Zennenex.Services.Calibrate;
using Zennenex.Plugin.Common.Plugins.PLC;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Services.Exceptions;
using Zennenex.Kernal.Core;
using Zennenex.Services.Job;
using Zennenex.Entities.ZennenexJob;
using Zennenex.ProduceInfo;
using System.Windows;
using Zennenex.Kernal.Messages;
using Zennenex.Kernal._2D;
using Zennenex.MsgQueue;
using Zennenex.Services.Workflow;
using Zennenex.Services.Resources;
using Zennenex.CommonUI.Winform.Commons;
using System.Threading;
using Zennenex.Product.Alarm;
using Zennenex.Calibration;
using System.Windows.Forms;
using Zennenex.MachineVision;
using Zennenex.Kernal._3D;

namespace Zennenex.Services.OnlineFlow
{
    /// <summary>
    ///  连线服务
    /// </summary>
    public class OnlineFlow : ServiceBase
    {
        /// <summary>
        /// Created once when the type is initialised, so the constructor, and with it the
        /// PrintWorkflow subscription, runs at that point.
        /// </summary>
        private static readonly OnlineFlow _instance = new OnlineFlow();
        /// <summary>
        /// Invoked from OnlineEnd with the board number when a board on the NG list is exposed OK
        /// and removed from that list.
        /// </summary>
        public Action<Int32> UpdateNGBoardList;
        /// <summary>
        /// Holds the current step of each table, starting as an empty string for every table
        /// TableManager knows when the instance is built. A table added later has no entry, and
        /// indexing it throws KeyNotFoundException. OnlineRun and Instance_TableStepState are the
        /// only writers.
        /// </summary>
        Dictionary<ITableConfiguration, string> Step = TableManager.Instance.Tables.ToDictionary(c => c, d => string.Empty); //步骤

        public OnlineFlow()
             : base(Zennenex.Services.Resources.RX.GetString("ZENNENEX_SERVICE_ONLINESERVICE"))
        {
            // Lets the print workflow push step names into Step. This is the only way OnlineRun
            // leaves "等待启动信号" and "等待曝光结束".
            Zennenex.Services.Workflow.PrintWorkflow.Instance.TableStepState += Instance_TableStepState;
        }

        public static OnlineFlow Instance { get { return _instance; } }

        private void Instance_TableStepState(ITableConfiguration table, string step)
        {
            // The start step "连线开始" is accepted only while this table sits in "等待启动信号". Otherwise
            // Step is left unchanged after a 100 ms pause, so the start is ignored. Every other
            // step name is stored as given.
            switch (step)
            {
                case "连线开始":
                    for (int i = 1; i < 2; i++)
                    {
                        if (Step[table] == "等待启动信号")
                        {
                            Step[table] = step;
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    break;
                default:
                    Step[table] = step;
                    break;
            }
        }

        /// <summary>
        ///  进行上/下工站生产配方检查
        /// </summary>
        /// <returns>false 表示板子编号为0，禁止启动</returns>
        private bool OnlineStart(ITableConfiguration table)
        {
            // Reset before each start. It stays -1 unless online produce mode with a Down-located
            // PLC reads a real number, and OnlineEnd later uses it as the board number.
            table.BoardIndex = -1;

            // Outside online produce mode nothing is checked and the method returns true.
            if (OnlineConfiguration.Instance.OnlineMode && SystemConfiguration.Instance.RunMode == RunMode.Produce)
            {
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);

                if (plc == null)
                {
                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                    throw new Exception(msgphrase);
                }

                // Only a Down-located PLC reads a board number and checks upstream data. Other
                // locations fall through to true.
                if (plc.PlcLocation == PlcLocation.Down)
                {
                    // The read value is stored on the table at once, so a refused start still
                    // leaves it there.
                    var boardNumber = table.BoardIndex = plc.ReadLayerNum(table.Name);

                    // Zero means the transfer machine holds no board. Returning false sends
                    // OnlineRun back to "等待启动信号".
                    if (boardNumber == 0)
                    {
                        MessWaitConfirm(table, "禁止启动", "当前移栽机板子编号为0，不允许启动！");
                        return false;//上载板子编号为 0 则代表 为空
                    }

                    // Upstream data is checked when alignment is needed, except for the A side of
                    // a double-sided job. Example: a Double job on side B is checked, a Double job
                    // on side A is skipped, and any Single job is checked.
                    if (JobProviderService.Instance.NeedAlignment && !(JobProviderService.Instance.CurrentJob.JobType == JobType.Double && table.CurrentLayserSide == LayerSide.A))
                    {
                        var beginTime = DateTime.Now;
                        //上部生产信息查询
                        var upProduceInfos = plc.GetExposureInfo<EntityProduceInfo>(d => d.ID, boardNumber);
                        // Elapsed time of the upstream query, appended to the PLC log below.
                        var searchtime = $"从上游数据库捞取生产数据的时间：{(DateTime.Now - beginTime).TotalMilliseconds}ms";
                        //上游机器中匹配
                        var upjobname = upProduceInfos.FirstOrDefault()?.JobName;
                        //找到当前板的Mark点信息
                        string DownJobName = JobProviderService.Instance.CurrentJob.Name;
                        // The current job must exist by name on the upstream machine, because its
                        // ID selects the upstream mark points below.
                        var UpJob = plc.GetJobInfo<EntityJob>(c => c.LastModify).Where(c => c.Name == DownJobName).FirstOrDefault();
                        if (UpJob == null)
                        {
                            throw new Exception("上游曝光机中没有名称为" + DownJobName + "的料号");
                        }
                        // A board record without a job name is accepted. Only a different,
                        // non-empty name stops the start.
                        if (!string.IsNullOrEmpty(upjobname) && upjobname != DownJobName)
                        {
                            throw new Exception($"当前上游机曝光料号名称【{upjobname}】与下游机曝光料号名称【{DownJobName}】不符！\r\n如果想要继续曝光【{DownJobName}】料号，请在上游机曝光【{DownJobName}】料号完成一次");
                        }

                        var readlog = $"收到启动信号,读取PLC地址:{plc.PlcAddrs.FirstOrDefault().AddrName}，" + $"当前板子编号:{boardNumber}";
                        readlog += $"\r\n{searchtime}";

                        PlcInfo(readlog);

                        // Single-sided jobs take the upstream table name and X/Y scale from the
                        // board's production record. Double-sided jobs on side B take the upstream
                        // mark points of the same job instead.
                        if (JobProviderService.Instance.CurrentJob.JobType == JobType.Single)
                        {

                            // -1 is the failed-read value of ReadLayerNum, reported together with
                            // the PLC's last error.
                            if (boardNumber == -1) throw new Exception("读取PLC板子编号失败:" + plc.LastErrMsg);
                            //按板子编号查询生产信息
                            var upProduceInfo = upProduceInfos.FirstOrDefault();
                            if (upProduceInfo == null) throw new Exception($"数据库没有，移栽机传入的板子编号{boardNumber}的生产信息");
                            // RecordInfo holds JSON for JobProduceInfo, whose layerInfo supplies
                            // the upstream table name and alignment scale.
                            var parseResult = JsonSerializeHelper.FromJson<JobProduceInfo>(upProduceInfo.RecordInfo);
                            // Values go into ZennenexContext keyed by this table's name, so each
                            // table keeps its own upstream data.
                            ZennenexContext.Set(table.Name, "UpTableName", parseResult.layerInfo.TableName);
                            // Stored as a (ScaleX, ScaleY) tuple.
                            var UpScaleValue = (parseResult.layerInfo.AlignmentInfo.ScaleX, parseResult.layerInfo.AlignmentInfo.ScaleY);
                            ZennenexContext.Set(table.Name, "UpouterAScale", UpScaleValue);
                        }
                        else if (JobProviderService.Instance.CurrentJob.JobType == JobType.Double && table.CurrentLayserSide == LayerSide.B)
                        {
                            // Marks are matched by the upstream job ID and by mark names that
                            // contain this table's name.
                            var NowUpMarks = plc.GetJobInfo<EntityMarkInfo>(c => c.ID).Where(c => c.JobId == UpJob.ID && c.Name.Contains(table.Name));
                            // Up to three retries, 500 ms apart, each querying the PLC again. With
                            // no marks found, roughly 1.5 s pass before the exception below.
                            for (int k = 0; k < 3; k++)
                            {
                                if (!NowUpMarks.Any())
                                {
                                    Log.Error(this, $"第{k + 1}次获取上游mark点失败");
                                    Thread.Sleep(500);
                                    NowUpMarks = plc.GetJobInfo<EntityMarkInfo>(c => c.ID).Where(c => c.JobId == UpJob.ID && c.Name.Contains(table.Name));
                                }
                                else { break; }
                            }
                            if (!NowUpMarks.Any())
                            {
                                throw new Exception("上游曝光机中料号名称为" + DownJobName + "的料号在" + table.Name + "中不存在mark点");
                            }

                            // In the double-sided case the upstream table name is this table's own
                            // name.
                            ZennenexContext.Set(table.Name, "UpTableName", table.Name);
                            // The stored value is the deferred Where query over the PLC result.
                            ZennenexContext.Set(table.Name, "UpinnerAjobmark", NowUpMarks);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reports the end of one exposure in online mode. It updates the NG board list in the
        /// Cache, then, unless reworking, writes the board number (Up PLC only) and the result code
        /// to the PLC. A missing PLC raises alarm 7400 and throws, after the NG list has already
        /// been saved.
        /// </summary>
        private void OnlineEnd(ITableConfiguration table, bool exposureResult)
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                int index = table.BoardIndex;

                // The NG list is touched for a failed board with a non-zero number, or for any
                // board while reworking.
                if ((!exposureResult && index != 0) || Global.ReWork)
                {
                    // The list is a comma-joined string such as ",3,7". Splitting with
                    // RemoveEmptyEntries drops the leading empty item and gives ["3","7"].
                    string downNGBoardsText = Cache.Get("DownNGBoardIndex", string.Empty);
                    var DownNGBoardIndex = new List<string>();
                    if (!string.IsNullOrEmpty(downNGBoardsText))
                    {
                        var boards = downNGBoardsText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        DownNGBoardIndex.AddRange(boards);
                    }

                    if (!exposureResult)
                    {
                        int maxCount = 100;
                        // Trimming runs before the add, so the list can reach 101 entries. The
                        // oldest entries at the front are dropped first.
                        while (DownNGBoardIndex.Count() > maxCount)
                        {
                            DownNGBoardIndex.RemoveAt(0);
                        }

                        // Duplicates are not added. Example: failed board 9 on ["3","7"] gives
                        // ["3","7","9"].
                        if (!DownNGBoardIndex.Contains(index.ToString())) DownNGBoardIndex.Add(index.ToString());
                    }
                    else
                    {
                        // A good result matters only for a board already on the list, as in
                        // rework. That board is removed and its number is passed to
                        // UpdateNGBoardList.
                        if (DownNGBoardIndex.Contains(index.ToString()))
                        {
                            DownNGBoardIndex.Remove(index.ToString());
                            UpdateNGBoardList?.Invoke(index);
                        }
                    }

                    // Aggregate with an empty seed puts a comma before every item, so
                    // ["3","7","9"] is saved as ",3,7,9", which the split above reads back
                    // correctly. An empty list is saved as an empty string.
                    Cache.Set("DownNGBoardIndex", DownNGBoardIndex.Aggregate("", (f, s) => f + "," + s));


                }

                // The PLC is checked only after the NG list step, so that list is saved even when
                // the PLC is missing.
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);

                if (plc != null)
                {
                    string log = table.Name + $"-曝光完成";
                    // During rework nothing is written to the PLC. Only the completion log is
                    // shown.
                    if (!Global.ReWork)
                    {
                        log += ",写入PLC";
                        // Only an Up-located PLC passes a board number on, and never for board 0.
                        if (plc.PlcLocation == PlcLocation.Up && index != 0)
                        {
                            if (!exposureResult)
                            {
                                // A failed board's number is replaced by a descending counter kept
                                // in the Cache and reset to 0 by CheckOnlineModeConditions. The
                                // first NG board is sent as -1, the second as -2, and so on.
                                index = Cache.Get<Int32>("UpNGBoardIndex", 0) - 1;
                                Cache.Set<Int32>("UpNGBoardIndex", index);
                            }
                            // A failed write throws before the result code is sent. OnlineRun's
                            // catch keeps Step at "连线结束", so OnlineEnd runs again on the next
                            // pass.
                            if (!plc.WriteLayerNum(table.Name, index))
                                throw new Exception($"写入PLC 板子编号:{index}失败,{plc.LastErrMsg}");
                            log += $" 板子编号:{index}";
                        }
                        // Result codes are 1 for OK and 2 for NG. The unload steps later write 0.
                        ushort result = (ushort)(exposureResult ? 1 : 2);//1 ok 2 ng
                        if (!plc.TellLayerResult(table.Name, result))
                            throw new Exception($"写入PLC 曝光结果:{result}失败,{plc.LastErrMsg}");
                    }
                    PlcInfo($"{log}，曝光结果:{exposureResult}");
                }
                else
                {
                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                    throw new Exception(msgphrase);
                }
            }
        }

        /// <summary>
        /// Sets the transfer machine's request-board signal for the table: true asks for a board
        /// and false withdraws the request. It does nothing outside online mode.
        /// </summary>
        private void LDIBoardEmptyIO2Online(ITableConfiguration table, bool value)
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);

                if (plc != null)
                {
                    plc.AskBoard(table.Name, value);

                    PlcInfo($"{table.Name}-IO:{"AskBoard"}(要板信号);Value:{value}");
                    MessageManager.ShowMessage($"{table.Name}-IO:{"AskBoard"}(要板信号);Value:{value}");
                }
                else
                {
                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                    throw new Exception(msgphrase);
                }
            }
        }

        /// <summary>
        /// Polls once without blocking. It returns true when the PLC reports unloading done (value
        /// 1), after clearing the table's result code to 0. Outside online mode it returns true at
        /// once, so the flow never waits in that step.
        /// </summary>
        private bool WaitBlankComplete(string tablename)
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);

                if (plc != null)
                {
                    var result = plc.ReadBlankComplete(tablename) == 1;

                    if (result) PlcInfo(tablename + "  移栽机下料完成");

                    if (result)
                        if (!plc.TellLayerResult(tablename, 0))
                            throw new Exception($"写入PLC 曝光结果:{0}失败,{plc.LastErrMsg}");
                    return result;
                }
                else
                {
                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                    throw new Exception(msgphrase);
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the machine mode word to the PLC. OnlineRun uses 1 for automatic calibration and
        /// 0 for exposure.
        /// </summary>
        private void LDIStatus2Online(ushort value)
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);

                if (plc != null)
                {
                    plc.WriteLDIStatus(value);
                }
                else
                {
                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                    throw new Exception(msgphrase);
                }
            }
        }

        /// <summary>
        /// Drives a switch only when the loaded switch controller has one of that type for the
        /// named table. Otherwise it does nothing and logs nothing.
        /// </summary>
        private void SwitchIO2Online(SwitchType iotype, bool  value, string tablename)
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                var switchController = PluginHelper.QueryPlugin<ISwitchController>(FilterAddonState.Loaded);
                // The null-conditional stops a missing controller from throwing here, and the
                // check below then skips.
                var switchInfo = switchController?.Switches.FirstOrDefault(c => c.SwitchType == iotype && c.PlatformName == tablename);
                if (switchController != null && switchInfo != null)
                {
                    switchController.OpenSwitch(iotype, tablename, value);

                    Dump(tablename, $"IO:{iotype};Value:{value}");
                }
            }

        }

        /// <summary>
        /// Shows the message in the UI and forwards it to the PLC plugin's log. Error goes to
        /// ErrorInfo; Normal, Info, Caution and any other level go to NormalInfo.
        /// </summary>
        private void PlcInfo(string message, MessageLevel level = MessageLevel.Info)
        {
            var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);
            MessageManager.ShowMessage(message, level);
            switch (level)
            {
                case MessageLevel.Normal:
                case MessageLevel.Info:
                case MessageLevel.Caution:
                    plc.NormalInfo(message);
                    break;
                case MessageLevel.Error:
                    plc.ErrorInfo(message);
                    break;
                default:
                    plc.NormalInfo(message);
                    break;
            }
        }

        /// <summary>
        /// Runs before an online start, and a false result aborts it. Besides checking, it changes
        /// state: it turns on the transfer check switch, clears the auto and bad-board reject
        /// switches, forces automatic valve judging and Produce mode, may publish stop and job-load
        /// requests over MQTT, sets the first layer sides and resets the upstream NG counter.
        /// Outside online mode it returns true with no changes.
        /// </summary>
        public bool CheckOnlineModeConditions()
        {
            if (OnlineConfiguration.Instance.OnlineMode)
            {
                var allPlcs = PluginHelper.QueryPlugins<IPlcController>(FilterAddonState.Loaded);
                var job = JobProviderService.Instance.CurrentJob;

                // At least one PLC must have a location. The first located PLC decides the Down/Up
                // rules below.
                var plcs = allPlcs.Where(p => p.PlcLocation != PlcLocation.None);

                if (plcs.Count() == 0)//检测是不是uplist和downlist
                {
                    CustomMessageBox.Error("连线启用，但是不存在上/下游PLC工站");
                    return false;
                }

                // The transfer alarm switches come from the first PLC that has any switches, which
                // need not be the located PLC.
                var plcWithSwitches = allPlcs.Where(p => p.PlcSwitchs.Any()).FirstOrDefault();

                var transferAlarmSwitches = plcWithSwitches?.PlcSwitchs.Where(s => s.SwitchType == SwitchType.垂直检测);
                if (transferAlarmSwitches == null || !transferAlarmSwitches.Any()) //移栽机安全信号需要关闭
                {
                    CustomMessageBox.Error("PLC插件中未配置移栽机报警信号!");
                    return false;
                }

                // Any opened alarm switch means the transfer machine is in alarm, so the start is
                // refused.
                if (transferAlarmSwitches.Count() > 0 && transferAlarmSwitches.Any(s => s.Opened))
                {
                    CustomMessageBox.Error("移栽机处于异常状态，请解除移栽机报警后重试!");
                    return false;
                }

                var plc = plcs.FirstOrDefault();

                var alltables = TableManager.Instance.Tables;
                if (plc.PlcLocation == PlcLocation.Down)
                {
                    var upscales = plc.PlcScales;
                    var UpScaleNames = upscales.Select(s => s.UpPlatformName + s.DownPlatformName).Distinct();
                    // Each table needs a scale pairing. Example: two tables with entries H1→H2,
                    // H1→H2 and H2→H1 give the distinct keys "H1H2" and "H2H1"; 2 is not less than
                    // 2, so the check passes. With only H1→H2 entries the count is 1 and it fails.
                    // Only the count is compared, not which tables are covered.
                    if (UpScaleNames.Count() < alltables.Count())
                    {
                        CustomMessageBox.Error("请检查PLC插件的涨缩值的配置,目前的配置无法覆盖所有的涨缩");
                        return false;
                    }
                }
                var switchController = PluginHelper.QueryPlugins<ISwitchController>(FilterAddonState.Loaded).FirstOrDefault();

                // This is only a notice; the check continues after the box is closed.
                if (OnlineConfiguration.Instance.OnlineAutoNotExpTime == 0 || OnlineConfiguration.Instance.OnlineAutoNotExpTime > 60)
                {
                    MessageBox.Show("当前连线自动拒曝时间为0或者大于60", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                // The transfer check switch is turned on if it is off, and no table name is passed
                // for it.
                if (switchController != null && !switchController.IsOpen(SwitchType.移栽机检查))
                {
                    switchController?.OpenSwitch(SwitchType.移栽机检查, true);
                }


                // Both reject switches are turned off on the first and last table. With a single
                // table the same one is set twice, and any tables in between are not touched.
                switchController?.OpenSwitch(SwitchType.自动拒曝, alltables.First().Name, false);
                switchController?.OpenSwitch(SwitchType.不良拒曝, alltables.First().Name, false);

                switchController?.OpenSwitch(SwitchType.自动拒曝, alltables.Last().Name, false);
                switchController?.OpenSwitch(SwitchType.不良拒曝, alltables.Last().Name, false);
                //强制改成自动判定
                if (!JudgeConfiguration.Instance.ValveAuto) { JudgeConfiguration.Instance.ValveAuto = true; }
                //判断是否为标定,非标定模式自动切换为曝光
                if (SystemConfiguration.Instance.RunMode != RunMode.Produce) { SystemConfiguration.Instance.RunMode = RunMode.Produce; }
                // With synchronisation on, a Down-located PLC publishes a stop request and then a
                // job-load request carrying the current job name. A failed reply only logs a
                // warning and waits for the operator's confirmation; the check continues either
                // way.
                if (plc.PlcLocation == PlcLocation.Down)
                {
                    if (OnlineConfiguration.Instance.SynchronizationFunc) //同步开启将下游停止
                    {
                        MQTT.Instance.PublishByFormat(TopicName.DOWNEXPSTOP, string.Empty, false);
                        if (!MQTT.Instance.WaitMsgReturn(TopicName.DOWNEXPSTOP, out string msg0))
                        {
                            var msgstr = "下游曝光机无法停止:" + msg0 + "，请去下游手动确认";
                            Log.Warn(this, msgstr);
                            MessWaitConfirm(null, "警告", msgstr);
                        }

                        //用Mqtt通知下游载入料号
                        MQTT.Instance.PublishByFormat(TopicName.LOADJOB, JobProviderService.Instance.CurrentJob.Name, false);
                        if (!MQTT.Instance.WaitMsgReturn(TopicName.LOADJOB, out string msg))
                        {
                            var msgstr = "下游曝光机载入料号错误" + msg + "，请去下游手动确认";
                            Log.Warn(this, msgstr);
                            MessWaitConfirm(null, "警告", msgstr);
                        }
                        else
                        {
                            MessWaitConfirm(null, "提示", "下游料号载入成功并且曝光流程已启用");
                        }
                    }
                }

                // For multi-layer jobs, every table's first side is taken from OnlineFirstLayer,
                // parsed by name. A name that is not in LayerSide makes Enum.Parse throw.
                if (job.LayersCount > 1) alltables.ForAll(c => c.FirstLayerSide = (LayerSide)Enum.Parse(typeof(LayerSide), OnlineConfiguration.Instance.OnlineFirstLayer.ToString()));
                // Restarts the negative NG numbering used by OnlineEnd, so the next NG board is
                // sent as -1.
                Cache.Set<Int32>("UpNGBoardIndex", 0);
                //检查是否有双面线，如果有告知
                string str = string.Empty;
                // BothSide tables are listed as "【H1】【H2】" and the operator may abort; answering
                // No continues.
                if (alltables.Any(c => c.WorkMode == WorkMode.BothSide))
                {
                    
                    foreach (var item in alltables.Where(d => d.WorkMode == WorkMode.BothSide).Select(m => m.Name))
                    {
                        str += $"【{item}】";
                    }
                    if (MessageBox.Show($"当前为连线模式，{str}为双面打印模式，是否停止曝光？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    {
                        return false;
                    }
                }

                str = string.Empty;
                // The side check depends on the PLC location. Down with any table starting on side
                // B, or Up with any table starting on side A, asks the operator, and Yes aborts.
                if (plc.PlcLocation == PlcLocation.Down && alltables.Any(c => c.FirstLayerSide == LayerSide.B))
                {
                    foreach (var item in alltables.Where(d => d.FirstLayerSide == LayerSide.B).Select(m => m.Name))
                    {
                        str += $"【{item}】";
                    }
                    if (MessageBox.Show($"当前移栽机为上游，{str}目前打印的是B面，是否停止曝光？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    {
                        return false;
                    }
                }
                else if (plc.PlcLocation == PlcLocation.Up && alltables.Any(c => c.FirstLayerSide == LayerSide.A))
                {
                    foreach (var item in alltables.Where(d => d.FirstLayerSide == LayerSide.A).Select(m => m.Name))
                    {
                        str += $"【{item}】";
                    }
                    if (MessageBox.Show($"当前移栽机为下游，{str}目前打印的是A面，是否停止曝光？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    {
                        return false;
                    }
                }

                {
                    // Automatic scale measuring applies only to single-sided jobs using
                    // AfterCenter alignment with CALI scale mode. For any other job with a Down
                    // PLC and synchronisation, NeedMeasure is cleared.
                    if (plc.PlcLocation == PlcLocation.Down && OnlineConfiguration.Instance.SynchronizationFunc)
                    {
                        if (job.JobType == JobType.Single && job.RegistrationAlignmentType == AlignmentType.AfterCenter && job.RegistrationScaleMode == ScaleMode.CALI)
                        {
                            // A true result from AutoMeasureScale ends the check with false. On
                            // false, when NeedMeasure is set, the Cache accumulators are reset to
                            // a new PointD and a count of 0, and the measure settings are logged.
                            if (!AutoMeasureScale())//开启自动对标之后
                            {
                                if (OnlineConfiguration.Instance.NeedMeasure)
                                {
                                    Cache.Set<PointD>("onlinefixedmeasure", new PointD());
                                    Cache.Set<double>("onlinefixedmeasurecount", 0);
                                }
                                var log = $"连线自动测量涨缩：{OnlineConfiguration.Instance.NeedMeasure}\r\n " +
                                $"测量次数：{OnlineConfiguration.Instance.MeasureNum}";
                                Log.Warn(this, log);
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                            OnlineConfiguration.Instance.NeedMeasure = false;
                    }
                }

                return true;
            }
            return true;
        }

        /// <summary>
        /// Runs the online state machine for one table until its IsWhileContinue is cleared, acting
        /// only while IsIfContinue is set and pausing 2 ms each pass. The cycle is mode write,
        /// board request, wait for the start signal, start type, exposure or calibration, result
        /// report, unload wait, then back to the mode write. Exceptions are shown and alarmed but
        /// leave Step unchanged, so the failed step runs again on the next pass. On exit the board
        /// request is withdrawn and the result code is cleared.
        /// </summary>
        public void OnlineRun(ITableConfiguration table)
        {
            // Stays 1 (exposure) unless "连线开始" reads it from the PLC.
            int startType = 1;//曝光启动
            //H1,H2必须进行反馈【等同于启动信号】
            var AllEnableTable = TableManager.Instance.Tables.Where(t => t.Enable);
            // Queried once for the whole run, and later steps reuse this reference.
            var plc = PluginHelper.QueryPlugin<IPlcController>(FilterAddonState.Loaded);
            Step[table] = "连线LDI模式";
            while (table.IsWhileContinue)
            {
                if (table.IsIfContinue)
                {
                    try
                    {
                        switch (Step[table])
                        {
                            case "连线LDI模式":
                                // When the calibration reminder time has passed, the table is
                                // marked Warning and mode 1 is written. Otherwise mode 0 is
                                // written only when no enabled table has any calibration state. In
                                // all other cases nothing is written, and the flow still moves on
                                // to "要板".
                                if (AutoCalibrateService.Instance.NextRemindTicks < DateTime.Now.Ticks)
                                {
                                    table.CaliResult = CalibStatus.Warning;
                                    //以连线LDI模式
                                    LDIStatus2Online(1);
                                    PlcInfo($"写入LDI模式【自动标定-1】");
                                }
                                else if (AllEnableTable.All(t => t.CaliResult == CalibStatus.None))
                                {
                                    //以曝光模式
                                    LDIStatus2Online(0);
                                    PlcInfo($"写入LDI模式【曝光-0】");
                                }
                                Step[table] = "要板";
                                break;
                            case "要板":
                                // The request is raised, and the flow then sits in "等待启动信号" until
                                // Instance_TableStepState moves it to "连线开始".
                                LDIBoardEmptyIO2Online(table, true);
                                Step[table] = "等待启动信号";
                                break;
                            case "连线开始":
                                // The board request is withdrawn as soon as the start arrives.
                                LDIBoardEmptyIO2Online(table, false);
                                if (plc != null)
                                {
                                    // 1 starts exposure and 2 starts automatic calibration. Any
                                    // other value throws, and this step runs again on the next
                                    // pass.
                                    startType = plc.ReadStartType();
                                    var startTypeName = startType == 1 ? "曝光启动" : "标定启动";
                                    PlcInfo($"启动类型为【{startType}-{startTypeName}】");
                                }
                                else
                                {
                                    string msgphrase = RX.GetString("ZENNENEX_SERVICE_NO_PLUGIN", typeof(Zennenex.Plugin.Common.Plugins.PLC.IPlcController));
                                    this.RaiseAlarm(7400, msgphrase, AlarmLevel.Error, AlarmRelease.WhenResolved, null);
                                    throw new Exception(msgphrase);
                                }

                                switch (startType)
                                {
                                    case 1://曝光启动
                                        Step[table] = "等待曝光准备完毕";
                                        break;
                                    case 2://2：自动标定启动
                                        // Calibration mode is written first, then the calibration
                                        // start is handed to ZennenexHandle.StartNew.
                                        LDIStatus2Online(1);
                                        ZennenexHandle.StartNew(() =>
                                        {
                                            // Guards against starting calibration twice when
                                            // several tables receive the calibration start at
                                            // once; the lock makes the check and the set one step.
                                            lock (Step)
                                            {
                                                if (AllEnableTable.Any(t => t.CaliResult == CalibStatus.Calibing)) return;

                                                AllEnableTable.ForAll(t => t.CaliResult = CalibStatus.Calibing);
                                            }

                                            PlcInfo(table.Name + "-开始自动标定!");
                                            AutoCalibrateService.Instance.ShowFormCalibrate(true);
                                        });
                                        // The wait step treats all-None states as a finished
                                        // calibration, so this pause gives the started work time
                                        // to mark the tables Calibing.
                                        Thread.Sleep(1000);
                                        Step[table] = "等待自动标定结束";
                                        break;
                                    default:
                                        throw new Exception("启动类型不正确！");
                                }

                                break;
                            case "等待自动标定结束":
                                // Calibration counts as finished when every enabled table is back
                                // to None and every motion axis is Normal.
                                if (AllEnableTable.All(t => t.CaliResult == CalibStatus.None) &&
                                    PluginHelper.QueryPlugin<IMotionController>(FilterAddonState.Loaded).Axes.All(a => a.AxisStatus == AxisStatus.Normal))
                                {
                                    // An over-limit result raises alarm 7401 and stops the loops
                                    // of all enabled tables, leaving Step unchanged.
                                    if (AutoCalibrateService.Instance.IsExceedLimit)
                                    {
                                        var msgstr = "标定结果数据误差已超过上限\r\n请联系供应商处理";
                                        PlcInfo(table.Name + "-" + msgstr, MessageLevel.Caution);
                                        this.RaiseAlarm(7401, msgstr, AlarmLevel.Error, AlarmRelease.WhenStopped, table);
                                        MessageBox.Show(msgstr, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        AllEnableTable.ForAll(c => c.IsWhileContinue = false);
                                    }
                                    else
                                    {
                                        PlcInfo(table.Name + "-自动标定成功!", MessageLevel.Normal);
                                        //回到连线LDI状态
                                        Step[table] = "连线LDI模式";
                                    }
                                }

                                // Any Failed table stops the loops of all enabled tables and then
                                // throws. The catch below reports it, and the loop ends because
                                // IsWhileContinue is now false.
                                if (AllEnableTable.Any(t => t.CaliResult == CalibStatus.Failed))
                                {
                                    //2:失败
                                    PlcInfo(table.Name + "-自动标定失败", MessageLevel.Error);
                                    this.RaiseAlarm(7402, "自动标定失败", AlarmLevel.Error, AlarmRelease.WhenStopped, table);
                                    AllEnableTable.ForAll(c => c.IsWhileContinue = false);
                                    throw new OnlineCalibException(9999, "自动标定失败");
                                }
                                break;
                            case "等待曝光准备完毕":
                                // Waits until the print workflow's own table step reaches "等待启动"
                                // before checking upstream data.
                                if (table.Step == "等待启动")
                                {
                                    //开始连线进程
                                    Step[table] = "连线启动";
                                }
                                break;
                            case "连线启动":
                                // On success the table is started and the flow waits for the
                                // workflow to report the end. A refused board (number 0) goes back
                                // to "等待启动信号" without raising a new board request, since the
                                // request was withdrawn on start.
                                if (OnlineStart(table))
                                {
                                    table.Step = "启动";
                                    Step[table] = "等待曝光结束";
                                }
                                else
                                    Step[table] = "等待启动信号";
                                break;
                            case "连线结束":
                                // BF, OnlyLDING, Failed and Cancel count as NG; BT, ALTX and any
                                // other state count as OK.
                                if (table.PrintProecess == PrintProecess.BT)
                                    OnlineEnd(table, true);
                                else if (table.PrintProecess == PrintProecess.BF || table.PrintProecess == PrintProecess.OnlyLDING ||
                                    table.PrintProecess == PrintProecess.Failed || table.PrintProecess == PrintProecess.Cancel)
                                    OnlineEnd(table, false);
                                else if (table.PrintProecess == PrintProecess.ALTX)
                                    OnlineEnd(table, true);
                                else
                                    OnlineEnd(table, true);
                                // During rework the unload wait is skipped and the cycle restarts
                                // at the mode write.
                                Step[table] = Global.ReWork ? "连线LDI模式" : "等待下料完成";//重工则循环标定		
                                break;
                            case "等待下料完成":
                                // Polled on every pass until the PLC reports unloading done. Then
                                // the result code is cleared and the cycle restarts at the mode
                                // write.
                                if (WaitBlankComplete(table.Name))
                                {
                                    if (!plc.TellLayerResult(table.Name, 0))
                                        throw new Exception($"写入PLC 曝光结果:{0}失败,{plc.LastErrMsg}");
                                    PlcInfo(table.Name + "-移栽机下料完成");
                                    Step[table] = "连线LDI模式";
                                }
                                break;
                            // Left only when Instance_TableStepState writes another step, such as
                            // "连线结束".
                            case "等待曝光结束":
                                break;
                            case "等待启动信号":
                                break;
                        }
                        // Steps whose names contain "等待" are polling steps. They are not echoed,
                        // so the 2 ms loop does not repeat the same message.
                        if (!Step[table].Contains("等待"))
                        {
                            // 重新调用流程 信息提示
                            PlcInfo(table.Name + "-" + Step[table]);
                        }

                    }
                    catch (Exception e)
                    {
                        var error = RX.GetString("ZENNENEX_SERVICE_EXPOSURE_MODEL_ERROR");
                        var errorinner = "";
                        // The inner messages of an AggregateException are joined one per line;
                        // other exceptions show their own message.
                        if (e is AggregateException aggregateException)
                        {
                            for (int i = 0; i < aggregateException.InnerExceptions.Count; i++)
                            {
                                errorinner += aggregateException.InnerExceptions[i].Message + "\n";
                            }

                        }
                        else
                        {
                            errorinner = e.Message;
                        }
                        CustomMessageBox.Error(errorinner, error);
                        Error(table.Name, error, e);

                        Log.Error(this, "连线流程错误", e);
                        table.boolChangeStartOrEnd = true;
                        this.RaiseAlarm(7016, "连线流程错误:" + error, AlarmLevel.Error, AlarmRelease.WhenStopped, table);
                    }
                }
                Thread.Sleep(2);
            }
            // Runs once the loop ends, including after a calibration failure or limit stop: the
            // board request is withdrawn and result 0 is written.
            LDIBoardEmptyIO2Online(table, false);//关闭触发LDI模块
            plc.TellLayerResult(table.Name, 0);

        }
    }
}

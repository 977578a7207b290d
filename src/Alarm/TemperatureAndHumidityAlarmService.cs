/*
 * Watches room temperature and humidity and keeps a heartbeat running to a watchdog plugin.
 * TemperatureAlarmHandler looks for a sensor controller with a temperature or humidity sensor,
 * leaving out DLP and laser controllers. It subscribes to that controller's value updates and
 * raises alarms when the controller is disabled or missing. Each update passes through
 * temperatureController_ValueUpdated, which latches TemperatureAlarmStart and HumidityAlarmStart
 * so an out-of-range reading alarms once. It raises AlarmEventHandler with Disable true, and with
 * false only when both latches have cleared. AcsPowerAlarm starts the one-second heartbeat timer
 * outside manual mode. CloseAcsPowerOffProtection restores the buffer text stored by
 * SetOriginalBuffer3 and then stops that timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Plugin.Common.Plugins.Electrolic;
using Zennenex.Plugin.Common.Plugins;
using Zennenex.Product.Alarm;
using Zennenex.Plugin.Common;
using Zennenex.Product.Plugin;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Configuration;
using Zennenex.Kernal;
using Zennenex.Plugin.Common.Plugins.Electrolic.Relay;
using Zennenex.Plugin.Common.Plugins.PluginLog;
using Zennenex.CommonUI.Winform.Commons;
using Zennenex.Entities.Enums;
using Zennenex.Entities.ZennenexExposure;

namespace Zennenex.Services.Alarm
{
    public class TemperatureAndHumidityAlarmService: AlarmRaisedBase
    {
        public static TemperatureAndHumidityAlarmService Instance { get; } = new TemperatureAndHumidityAlarmService();
        /// <summary>
        /// Acs心跳断电保护定时器
        /// </summary>
        private static readonly System.Timers.Timer _timer = new System.Timers.Timer() { Interval = 1000 };
        /// <summary>
        /// Buffer text captured through SetOriginalBuffer3 and written back by
        /// CloseAcsPowerOffProtection. It is null until set.
        /// </summary>
        private static string _originalBuffer3;
        /// <summary>
        /// Holds the current heartbeat handler so a later AcsPowerAlarm call can detach it before
        /// adding a new one. Removing the null value on the first call changes nothing.
        /// </summary>
        private static System.Timers.ElapsedEventHandler _heartBeat;


        private TemperatureAndHumidityAlarmService()
        {
        }


        /// <summary>
        /// Carries Disable true when no sensor controller is found or a reading leaves its range.
        /// It carries false once both latches have cleared.
        /// </summary>
        public event EventHandler<TemperatureOverUpEventArgs> AlarmEventHandler;

        /// <summary>
        /// Latches set by an out-of-range reading. Each stays set until a reading lies strictly
        /// inside its thresholds.
        /// </summary>
        public bool TemperatureAlarmStart { get; set; } = false;
        public bool HumidityAlarmStart { get; set; } = false;

        public void TemperatureAlarmHandler(object sender, EventArgs e)
        {
            // Controllers that are also DLP or laser controllers are left out, so only the
            // remaining sensor controllers count.
            List<ISensorController> sensorControllers = PluginHelper.QueryPlugins<ISensorController>().Where(s => !(s is Zennenex.Plugin.Common.Plugins.DLP.IDlpController) && !(s is Zennenex.Plugin.Common.Plugins.Laser.ILaserController)).ToList();
            if (sensorControllers.Any())
            {
                try
                {
                    // Only the first controller with a temperature or humidity sensor is used. If
                    // none has one, nothing is subscribed and no alarm is raised.
                    ISensorController temperatureController = sensorControllers.FirstOrDefault(sc => sc.Sensors != null && sc.Sensors.Any(s => s.SensorType == SensorType.Temperature || s.SensorType == SensorType.Humidity));
                    if (temperatureController != null)
                    {
                        // The handler is attached even when the controller is disabled, and alarm
                        // 8003 then asks for the sensor to be enabled.
                        temperatureController.SensorControllerValueUpdated += temperatureController_ValueUpdated; if (!temperatureController.Enable)
                        {
                            RaiseAlarm(8003, $"温湿度传感器已被禁用,请先在系统设置选项中启用温湿度传感器后再进行对位曝光操作", AlarmLevel.Machine, AlarmRelease.Manual);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(this, ex.Message);
                }
            }
            else
            {
                // With no sensor controller at all, listeners are told to block first, and then
                // alarm 8000 is raised.
                AlarmEventHandler?.Invoke(this, new TemperatureOverUpEventArgs(true));
                RaiseAlarm(8000, $"无温湿度传感器,请排查硬件设备确保无误后开始对位曝光", AlarmLevel.Alarm, AlarmRelease.Manual);
            }
        }
        /// <summary>
        /// Returns true only when the heartbeat is running. That takes a non-manual mode, every
        /// relay check passed when PowerOnCheck is on, and an initialized watchdog. RunWatchDog
        /// must also succeed or fail with a timeout.
        /// </summary>
        public bool AcsPowerAlarm()
        {
            var watchDog =
                PluginHelper.QueryPlugins<IWatchDog>().FirstOrDefault();
            //软件自动模式下，开启心跳放电;抛光模式下关闭
            if (SystemConfiguration.Instance.RunMode != RunMode.Manual)
            {
                try
                {
                    //检查常开继电器电压信号
                    if (SystemConfiguration.Instance.PowerOnCheck)
                    {
                        string errmsg = string.Empty;
                        // All stops at the first failing relay, so errmsg holds the messages of
                        // the relays checked up to and including it. The thrown exception is
                        // caught below and shown in a message box.
                        if (!PluginHelper.QueryPlugins<IRelayController>().All(relay =>
                        {
                            string msg = string.Empty;
                            bool passed = relay.JudgeSensor(ref msg);
                            errmsg += msg + System.Environment.NewLine;
                            return passed;
                        }))
                        {
                            throw new Exception(errmsg + "禁止使用曝光软件");
                        }
                    }

                    //加载ACS心跳断电保护
                    if (watchDog != null && watchDog.Initialized && watchDog.InitializeWatchDog())
                    {
                        // The handler of an earlier call is replaced, so one heartbeat goes per tick.
                        _timer.Elapsed -= _heartBeat;
                        // The timer thread calls WatchDogHeartBeat once a second for as long as
                        // the timer runs.
                        _heartBeat = (s, args) =>
                        {
                            watchDog.WatchDogHeartBeat();
                        };
                        _timer.Elapsed += _heartBeat;
                        _timer.Start();

                        #region  避免重启后出现Aborted "Command" @ LAP 在没有发送验证前运行报错退出
                        try
                        {
                            watchDog.RunWatchDog();
                        }
                        catch (Exception ex)
                        {
                            // A timeout from RunWatchDog is tolerated and the method still returns
                            // true. Any other error is logged and returns false while the
                            // heartbeat timer keeps running.
                            if (!ex.Message.ToUpper().Contains("TIMEOUT"))
                            {
                                Log.Error(this, ex.Message);
                                return false;
                            }
                        }
                        #endregion

                        return true;
                    }
                    else
                    {
                        // Reached when the watchdog plugin is missing or uninitialized, or
                        // InitializeWatchDog returns false. It raises 7305 and falls through to
                        // return false.
                        RaiseAlarm(7305, $"加载初始化ACS心跳断电保护Buffer失败!", AlarmLevel.Machine, AlarmRelease.Manual);
                        Log.Error(this, $"加载初始化ACS心跳断电保护Buffer失败!");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(this, e.Message);
                    // Relay and other failures are shown to the operator as well as logged, and
                    // the method then returns false.
                    Zennenex.CommonUI.Winform.Commons.CustomMessageBox.Error(e.Message);
                }
            }
            else
            {
                //Close holding block
                CloseAcsPowerOffProtection();
            }

            return false;
        }

        public void Raise(int alarmCode, string message)
        {
            // Raises an alarm that can clear automatically or manually, unlike this class's other
            // alarms, which all need manual release.
            RaiseAlarm(alarmCode, message, AlarmLevel.Alarm, AlarmRelease.AutomatismOrManual);
        }

        private void temperatureController_ValueUpdated(object sender, SensorControllerValueUpdatedEventArgs e)
        {
            foreach (var sensor in e.Sensors)
            {
                // Only the room's sensors (named 环境, as EnvironmentControl classifies them) raise or
                // clear environment alarms; the DMD probes and the chiller are skipped.
                if (!sensor.Name.Contains("DMD") && sensor.Name.Contains("环境"))
                {
                    // SensorType is tested as flags, so a sensor marked as both temperature and
                    // humidity goes through both blocks.
                    if ((sensor.SensorType & SensorType.Temperature) > 0)
                    {
                        // Alarms when the reading lies in [Max, 100] or [0, Min]. Readings above
                        // 100 or below 0 neither alarm nor clear. Example with Min 18 and Max 26:
                        // 27 alarms once, and 22 clears. A reading of 26 stays latched, since
                        // clearing needs a value strictly below Max.
                        if ((sensor.Value <= 100 & sensor.Value >= JudgeConfiguration.Instance.EnvironmentTemperatureMax ||
                                sensor.Value <= JudgeConfiguration.Instance.EnvironmentTemperatureMin & sensor.Value >= 0) &&
                            !TemperatureAlarmStart)
                        {
                            TemperatureAlarmStart = true;
                            AlarmEventHandler?.Invoke(this, new TemperatureOverUpEventArgs(true));
                            var errMessage = $"环境温度({Math.Round(sensor.Value, 1)})超过环境温度阈值{JudgeConfiguration.Instance.EnvironmentTemperatureMin:F1}~{JudgeConfiguration.Instance.EnvironmentTemperatureMax:F1},现已停止对位曝光;若继续曝光,请联系系统管理员,并根据需求在系统配置中修改环境温度阈值";
                            Log.Error(this, errMessage);
                            // Alarm 8001 needs manual release, and the latch stays set until a
                            // reading between the thresholds arrives.
                            RaiseAlarm(8001, errMessage, AlarmLevel.Alarm, AlarmRelease.Manual);
                        }
                        else if (sensor.Value < JudgeConfiguration.Instance.EnvironmentTemperatureMax && sensor.Value > JudgeConfiguration.Instance.EnvironmentTemperatureMin && TemperatureAlarmStart)
                        {
                            TemperatureAlarmStart = false;
                            // Unblocking also waits for the humidity latch, so a temperature back
                            // in range does not lift a block that humidity still holds.
                            if (!HumidityAlarmStart)
                            {
                                AlarmEventHandler?.Invoke(this, new TemperatureOverUpEventArgs(false));
                            }
                        }
                    }

                    if ((sensor.SensorType & SensorType.Humidity) > 0)
                    {
                        // The humidity window is [Max, 100] or [10, Min], so readings below 10 are
                        // ignored; temperature accepts readings down to 0. Example with Min 30 and
                        // Max 70: 75 alarms, 5 is ignored, and 50 clears.
                        if ((sensor.Value <= 100 & sensor.Value >= JudgeConfiguration.Instance.EnvironmentHumidityThresholdMax ||
                                sensor.Value <= JudgeConfiguration.Instance.EnvironmentHumidityThresholdMin & sensor.Value >= 10) &&
                            !HumidityAlarmStart)
                        {
                            HumidityAlarmStart = true;
                            AlarmEventHandler?.Invoke(this, new TemperatureOverUpEventArgs(true));
                            var errMessage = $"环境湿度({Math.Round(sensor.Value, 2)})超过环境湿度阈值(上限:{JudgeConfiguration.Instance.EnvironmentHumidityThresholdMax},下限:{JudgeConfiguration.Instance.EnvironmentHumidityThresholdMin}),现已停止对位曝光后续操作;如继续曝光,请联系系统管理员,并根据需求在系统配置中修改环境湿度阈值上下限";
                            Log.Error(this, errMessage);
                            RaiseAlarm(8002, errMessage, AlarmLevel.Alarm, AlarmRelease.Manual);
                        }
                        else if (sensor.Value < JudgeConfiguration.Instance.EnvironmentHumidityThresholdMax && sensor.Value > JudgeConfiguration.Instance.EnvironmentHumidityThresholdMin && HumidityAlarmStart)
                        {
                            HumidityAlarmStart = false;
                            if (!TemperatureAlarmStart)
                            {
                                AlarmEventHandler?.Invoke(this, new TemperatureOverUpEventArgs(false));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a watchdog plugin exists and accepts the stored buffer text. Only
        /// then is the heartbeat timer stopped. Errors are logged and give false.
        /// </summary>
        public bool CloseAcsPowerOffProtection()
        {
            try
            {
                var watchDog =
                    PluginHelper.QueryPlugins<IWatchDog>().FirstOrDefault();
                if (watchDog!=null&&watchDog.RecoveryBuffer3(_originalBuffer3))
                {
                    _timer.Stop();
                    return true;
                }
            }
            catch (Exception e)
            {
                PluginLoggerHelper.Error(this, e.Message);
            }

            return false;
        }

        public void StopTimer()
        {
            // Stops the heartbeats without restoring the buffer, unlike
            // CloseAcsPowerOffProtection.
            _timer.Stop();
        }
        public void SetOriginalBuffer3(string content)
        {
            // The stored text is what CloseAcsPowerOffProtection passes to RecoveryBuffer3. It is
            // static, so the last call wins.
            _originalBuffer3 = content;
        }
    }

    /// <summary>
    /// Disable true tells listeners to block, and false tells them to lift the block.
    /// </summary>
    public class TemperatureOverUpEventArgs : EventArgs
    {
        public bool Disable { get; set; }

        public TemperatureOverUpEventArgs(bool disable)
        {
            Disable = disable;
        }
    }
}

/*
 * Turns environment sensor readings into an overall power status and alarms. A lazily created
 * single instance subscribes, when it is created, to every sensor controller that is already
 * initialized. Each value update sorts the event's sensors into ambient temperature, ambient
 * humidity and ice water temperature groups by type and name. It checks each group against its
 * limits and compares ice water temperature with ambient temperature. The results go into
 * EnvironmentStatus and IceWaterMachineStatus, whose setters raise or remove alarms on change, and
 * Status combines the two and fires StatusChanged when it flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zennenex.Entities.Enums;
using Zennenex.Kernal.Thread;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Plugin.Common.Plugins.PluginLog;
using Zennenex.Product.Alarm;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;

namespace Zennenex.Services.Environment
{
    public class EnvironmentControl : AlarmRaisedBase
    {
        private static readonly object lockObj = new object();

        private static EnvironmentControl instance = null;

        public EventHandler<bool> StatusChanged;

        /// <summary>
        /// Alarm codes passed to RaiseAlarm and Remove; each status flag owns one.
        /// </summary>
        private int _environmentAlarmCode = 7306;

        private int _iceWaterAlarmCode = 7307;

        /// <summary>
        /// All three flags start true, so the first false assignment raises its alarm or
        /// StatusChanged, and a first true assignment does nothing.
        /// </summary>
        private bool _status = true;

        private bool _environmentStatus = true;

        private bool _iceWaterMachineStatus = true;

        public bool Status
        {
            get
            {
                return _status;
            }
            set
            {
                // StatusChanged fires before _status is written, so a handler reading Status still
                // sees the old value. The new value arrives as the event argument.
                if (value != _status)
                {
                    OnStatusUpdated(value);
                }
                _status = value;
            }
        }

        public bool EnvironmentStatus
        {
            get
            {
                return _environmentStatus;
            }
            set
            {
                // Only a transition acts. False logs and raises the manually released alarm, true
                // removes it, and repeating the same value does nothing. IceWaterMachineStatus
                // follows the same rule with its own code.
                if (value != _environmentStatus)
                {
                    if (value)
                    {
                        Remove(new int[] { this._environmentAlarmCode });
                    }
                    else
                    {
                        PluginLoggerHelper.Error(this, "环境温湿度超出管控值，即将关闭电源");
                        RaiseAlarm(this._environmentAlarmCode, "环境温湿度超出管控值，即将关闭电源", AlarmLevel.Trivial, AlarmRelease.Manually);
                    }
                }
                _environmentStatus = value;
            }
        }

        public bool IceWaterMachineStatus
        {
            get
            {
                return _iceWaterMachineStatus;
            }
            set
            {
                if (value != _iceWaterMachineStatus)
                {
                    if (value)
                    {
                        Remove(new int[] { this._iceWaterAlarmCode });
                    }
                    else
                    {
                        PluginLoggerHelper.Error(this, "冰水机温度与环境温度相差过大，即将关闭管控电源");
                        RaiseAlarm(this._iceWaterAlarmCode, "冰水机温度与环境温度相差过大，即将关闭管控电源", AlarmLevel.Trivial, AlarmRelease.Manually);
                    }
                }
                _iceWaterMachineStatus = value;
            }
        }

        public bool AllPowerOn
        {
            get
            {
                // With no switch controller registered there are no power switches.
                IEnumerable<SwitchInfo> powerSwitches = PluginHelper.QueryPlugins<ISwitchController>().FirstOrDefault()?.Switches.Where(c => c.SwitchType == SwitchType.MV光源 || c.SwitchType == SwitchType.MV相机
                                 || c.SwitchType == SwitchType.MV镜头 || c.SwitchType == SwitchType.MV激光);

                // An empty switch set returns false here, where All alone would return true.
                if (powerSwitches == null || powerSwitches.Count() == 0)
                    return false;

                return powerSwitches.All(p => p.Opened);
            }
        }
        private EnvironmentControl()
        {
            // This runs once, so controllers that initialize after the instance exists are not
            // subscribed.
            IEnumerable<ISensorController> initializedSensorControllers = PluginHelper.QueryPlugins<ISensorController>().Where(c => c.Initialized);
            initializedSensorControllers.ForAll(c => c.SensorControllerValueUpdated += this.OnSensorControllerValueUpdated);
        }

        public static EnvironmentControl Instance
        {
            get
            {
                // Creation happens inside the lock, so concurrent first calls get the same
                // instance and the subscriptions are made once.
                lock (lockObj)
                {
                    if (instance == null)
                    {
                        instance = new EnvironmentControl();
                    }
                }

                return instance;
            }
        }
        void OnSensorControllerValueUpdated(object sender, SensorControllerValueUpdatedEventArgs e)
        {
            try
            {
                ISensorController sensorController = sender as ISensorController;
                if (sensorController == null)
                    return;
                // Only the first switch controller is consulted, and the update is ignored if it
                // has none of the four listed MV switch types. A failure here, as in any step,
                // ends in the catch, and the finally still recomputes Status.
                IEnumerable<SwitchInfo> switches = PluginHelper.QueryPlugins<ISwitchController>().FirstOrDefault().Switches.Where(c => c.SwitchType == SwitchType.MV光源 || c.SwitchType == SwitchType.MV相机
                                 || c.SwitchType == SwitchType.MV镜头 || c.SwitchType == SwitchType.MV激光);
                if (switches.Count() == 0)
                    return;
                // The update is judged only when it carries at least one sensor whose ID is in
                // PowerOffDelay.SensorID. The groups below still take every sensor in the event,
                // whether listed or not.
                IEnumerable<ISensorInfo> powerOffSensors =
                        e.Sensors.Where(s => JudgeConfiguration.Instance.PowerOffDelay.SensorID.Contains(s.ID));

                if (powerOffSensors.Count() == 0)
                    return;

                IEnumerable<ISensorInfo> environmentTemperatures = e.Sensors.Where(s => s.SensorType == SensorType.温度传感器 && s.Name.Contains("环境"));
                IEnumerable<ISensorInfo> environmentHumidities = e.Sensors.Where(s => s.SensorType == SensorType.湿度传感器 && s.Name.Contains("环境"));
                // Sensors are grouped by type plus a substring of their Name, so renaming a sensor
                // can drop it out of the checks.
                IEnumerable<ISensorInfo> iceWaterTemperatures = e.Sensors.Where(s => s.SensorType == SensorType.温度传感器 && (s.Name.Contains("水冷") || s.Name.Contains("冷水") || s.Name.Contains("冰水")));

                // All() is true on an empty set, so a missing sensor group counts as within
                // limits. The three groups are judged first and EnvironmentStatus is set once, so
                // its alarm changes only when the pass's result does. Then each failure, humidity
                // first, throws to skip the remaining checks, including the chiller gap.
                bool humidityStatus = environmentHumidities.All(x =>
                    x.SensorStatus == SensorStatus.Normal && x.Value >= x.NegativeLimit && x.Value <= x.PositiveLimit);
                bool temperatureStatus = environmentTemperatures.All(x =>
                    x.SensorStatus == SensorStatus.Normal && x.Value >= x.NegativeLimit && x.Value <= x.PositiveLimit);
                // The ice water group's own range counts toward EnvironmentStatus, not
                // IceWaterMachineStatus.
                EnvironmentStatus = humidityStatus && temperatureStatus && iceWaterTemperatures.All(x =>
                    x.SensorStatus == SensorStatus.Normal && x.Value >= x.NegativeLimit && x.Value <= x.PositiveLimit);
                if (!humidityStatus)
                    throw new Exception("环境湿度超标");
                if (!temperatureStatus)
                    throw new Exception("环境温度超标");
                if (!EnvironmentStatus)
                    throw new Exception("冰水机温度超标");

                // The gap check needs both groups. If either is empty, IceWaterMachineStatus keeps
                // its previous value.
                if (environmentTemperatures.Count() != 0 && iceWaterTemperatures.Count() != 0)
                {
                    // The widest cross difference decides. With ambient 22 and 24, ice water 18
                    // and 20, and a limit of 5, |24 − 18| = 6 > 5, so the flag goes false. With a
                    // limit of 6, both differences pass.
                    if (Math.Abs(environmentTemperatures.Max(s => s.Value) - iceWaterTemperatures.Min(s => s.Value)) > JudgeConfiguration.Instance.PowerOffDelay.IceLimitToEnvironment
                        || Math.Abs(iceWaterTemperatures.Max(s => s.Value) - environmentTemperatures.Min(s => s.Value)) > JudgeConfiguration.Instance.PowerOffDelay.IceLimitToEnvironment)
                    {
                        IceWaterMachineStatus = false;
                  
                    }
                    else IceWaterMachineStatus = true;
                }
            }
            catch (Exception ex)
            {
                // Deliberate throws and unexpected failures alike only reach the console, with a
                // general-format timestamp.
                Console.WriteLine("{0}\t{1}:{2}", DateTime.Now.ToString("G"), "EnvironmentControl", ex.Message);
            }
            finally
            {
                // Runs on every pass, including early returns and throws, so Status always follows
                // the two flags.
                Status = EnvironmentStatus && IceWaterMachineStatus;
            }

        }

        protected virtual void OnStatusUpdated(bool e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler<bool> handler = this.StatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

    }
}

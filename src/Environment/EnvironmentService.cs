/*
 * Builds a bindable list of environment readings, one row per sensor, DLP, laser temperature or
 * laser usage time, and keeps each row current as new values arrive. Start first calls Initial to
 * create the rows from the loaded plugins, then attaches to controller events or starts polling
 * loops. Every update handler finds its row by reference to the same sensor, DLP or laser
 * controller, updates that row, and calls ResetItem so that bound views redraw only that row. The
 * showEnvTempData flag chooses the mode: general and camera sensors, or DLP, laser and DMD
 * readings.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.Cameras.Align;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Plugin.Common.Plugins.Laser.Led;
using Zennenex.Product.Configuration;
using Zennenex.Product.Globals;
using Zennenex.Product.Plugin;
using Zennenex.Services.Device.Instances;

namespace Zennenex.Services.Environment
{
    /// <summary>
    /// Start must run once: each call runs Initial again, which appends another full set of rows,
    /// and it attaches the event handlers again.
    /// </summary>
    public class EnvironmentService : ServiceBase
    {
        /// <summary>
        /// Holds the rows that the handlers find and update; ResetItem on this BindingList raises
        /// an ItemChanged notification for one index.
        /// </summary>
        readonly BindingList<IEnvironmentData> _collection = new BindingList<IEnvironmentData>();

        /// <summary>
        /// Returned as a non-generic IList for data binding; callers see the same instance, so rows
        /// added later still show up.
        /// </summary>
        public IList List { get { return _collection; } }

        public event EventHandler EnvironmentValueUpdated;

        /// <summary>
        /// Set once in the constructor. Initial, Start and the DMD event handler all branch on it,
        /// so rows and subscriptions always follow the same mode.
        /// </summary>
        private readonly bool _showEnvTempData;
        protected EnvironmentService(string name,bool showEnvTempData= false)
            : base(name)
        {
            _showEnvTempData = showEnvTempData;
        }

        /// <summary>
        /// The service name is fixed. The constructor is protected, so code outside subclasses
        /// creates the service only through this method.
        /// </summary>
        public static EnvironmentService CreateInstance(bool showEnvTempData)
        {
            return new EnvironmentService("EnvironmentService", showEnvTempData);
        }

        /// <summary>
        /// Fills _collection once from the plugins queried with FilterAddonState.After. It adds no
        /// rows when no matching plugin is found.
        /// </summary>
        private void Initial()
        {
            if(_showEnvTempData)
            {
                // Leaves out sensor controllers that are also DLP or laser controllers, because
                // those get their own row types.
                var sensorControllers = PluginHelper.QueryPlugins<ISensorController>(FilterAddonState.After).Where(c => !(c is IDlpController) && !(c is ILaserController)).ToList();
                if (sensorControllers.Any())
                {
                    #region DMD传感器
                    // Takes only the first controller that has a non-null Sensors list; sensors on
                    // any other controller get no rows.
                    var tempController = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                    if (tempController != null)
                    {
                        foreach (var s in tempController.Sensors.Where(it => it.SensorType == Entities.Enums.SensorType.Sensor ||
                                                                      it.SensorType == Entities.Enums.SensorType.Version))
                        {
                            // In this mode DMD sensors are skipped; the other mode adds only
                            // those.
                            if (!s.Name.Contains("DMD"))
                            {
                                _collection.Add(new EnvironmentData(s));
                            }
                        }
                    }         
                    #endregion

                    #region 相机温度
                    // Uses the same predicate as tempController, so camera-temperature rows come
                    // from that same first controller.
                    var cams = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                    if (cams != null)
                    {
                        foreach (var s in cams.Sensors.Where(it => it.SensorType == Entities.Enums.SensorType.CameraTemp))
                        {
                            _collection.Add(new EnvironmentData(s));
                        }
                    }
                    #endregion
                }
            }
            else
            {
                #region DLP
                // Each DLP controller gives a sequence of IDlp objects, and every DLP gets its own
                // DlpEnvironmentData row.
                var dlpList = PluginHelper.QueryPlugins<IDlpController>(FilterAddonState.After).Select(it => it.Dlps).ToList();
                if (dlpList.Any())
                {
                    dlpList.ForEach(dlps =>
                    {
                        var list = dlps.ToList();
                        if (list.Any())
                            list.ForEach(it =>
                            {
                                _collection.Add(new DlpEnvironmentData(it));
                            });
                    });
                }
                #endregion

                #region 激光器
                var lasers = PluginHelper.QueryPlugins<ILaserController>(FilterAddonState.After).ToList();
                if (lasers.Any())
                {
                    // Each laser adds two rows, first its temperature and then its usage time. LED
                    // controllers are included here but are left out when Start subscribes.
                    lasers.ForEach(it =>
                    {
                        _collection.Add(new LaserEnvironmentData(it));
                        _collection.Add(new LaserUsedTimeData(it));
                    });
                }
                #endregion

                #region DMD传感器
                var sensorControllers = PluginHelper.QueryPlugins<ISensorController>(FilterAddonState.After).Where(c => !(c is IDlpController) && !(c is ILaserController)).ToList();
                if (sensorControllers.Any())
                {
                    var tempController = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                    if (tempController != null)
                    {
                        // Only sensors of type Sensor whose name contains "DMD" are added in this
                        // mode.
                        foreach (var s in tempController.Sensors.Where(it => it.SensorType == Entities.Enums.SensorType.Sensor))
                        {
                            if (s.Name.Contains("DMD"))
                            {
                                _collection.Add(new EnvironmentData(s));
                            }
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Rows must exist before updates arrive, because the handlers update only rows they can
        /// find and ignore any other value.
        /// </summary>
        public void Start()
        {
            Initial();
            if (_showEnvTempData)
            {
                #region DMD传感器
                var sensorControllers = PluginHelper.QueryPlugins<ISensorController>(FilterAddonState.After).Where(c => !(c is IDlpController) && !(c is ILaserController)).ToList();
                if (sensorControllers.Any())
                {
                    try
                    {
                        var tempController = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                        if (tempController != null)
                        {
                            // Value changes from this controller reach OnEnvironmentValueUpdated
                            // through TempController_SensorControllerValueUpdated.
                            tempController.SensorControllerValueUpdated += TempController_SensorControllerValueUpdated;
                        }
                        #endregion

                        #region 相机温度
                        var cams = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                        if (cams != null)
                        {
                            cams.SensorControllerValueUpdated += TempController_SensorControllerValueUpdated;
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Log.Error(this, ex.Message);
                    }
                }
            }
            else
            {
                #region DLP
                // DLPs raise no events here, so a long-running task polls them forever. The task
                // has no cancellation and runs until the process ends.
                Task.Factory.StartNew(() =>
                {
                    var dlpList = PluginHelper.QueryPlugins<IDlpController>(FilterAddonState.After).Select(it => it.Dlps).ToList();
                    while (true)
                    {
                        // The delay is given in seconds; for example, a SensorRefreshDuration of 5
                        // sleeps 5000 ms before each pass.
                        Thread.Sleep(JudgeConfiguration.Instance.SensorRefreshDuration * 1000);
                        dlpList.ForEach(dlps =>
                        {
                            // The DLP sequence is enumerated again on each pass, so the loop sees
                            // the controller's current set.
                            var list = dlps.ToList();
                            if (list.Any())
                            {
                                try
                                {
                                    // An exception from one DLP stops the rest of that
                                    // controller's list for this pass, but the loop keeps running
                                    // and tries again next cycle.
                                    list.ForEach(OnDlpEnvironmentValueUpdated);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                }
                            }
                        });
                    }
                }, TaskCreationOptions.LongRunning);
                #endregion

                #region 激光
                Task.Factory.StartNew(() =>
                {
                    // LED controllers are left out, so their temperature and usage rows keep the
                    // values set in their constructors.
                    var lasers = PluginHelper.QueryPlugins<ILaserController>(FilterAddonState.After).Where(it => !(it is ILedController)).ToList();
                    if (lasers.Any())
                    {
                        lasers.ForEach(it =>
                        {
                            it.SensorControllerValueUpdated += LaserItem_SensorValueUpdated;
                            it.UsedTimeUpdated += LaserItem_UsedTimeUpdated;
                        });
                    }
                }, TaskCreationOptions.LongRunning);
                #endregion

                #region DMD传感器
                var sensorControllers = PluginHelper.QueryPlugins<ISensorController>(FilterAddonState.After).Where(c => !(c is IDlpController) && !(c is ILaserController)).ToList();
                if (sensorControllers.Any())
                {
                    var tempController = sensorControllers.FirstOrDefault(controller => controller.Sensors != null);
                    if (tempController != null)
                    {
                        tempController.SensorControllerValueUpdated += TempController_SensorControllerValueUpdated;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Runs on the thread that raises the event. A sender that is not an ILaserController
        /// becomes null, and no row matches, because the match requires a non-null controller.
        /// </summary>
        void LaserItem_UsedTimeUpdated(object sender, UsedTimeUpdateEventArgs e)
        {
            var laserCtrl = sender as ILaserController;
            var ed = _collection.Where(it =>
            {
                var dts = it as LaserUsedTimeData;
                // Interface-typed operands compare by reference, so only the row built for this
                // exact controller instance matches.
                if (dts != null && dts.LaserController != null && dts.LaserController == laserCtrl)
                {
                    return true;
                }
                return false;
            }).FirstOrDefault();
            if (ed != null)
            {
                var index = _collection.IndexOf(ed);
                // IndexOf goes back to the row found by the query, so Update and ResetItem act on
                // the same position.
                _collection[index].Update(e.UsedTime);
                _collection.ResetItem(index);
            }
        }

        /// <summary>
        /// The temperature row and the usage-time row for one laser are separate objects; this
        /// event updates only the temperature row.
        /// </summary>
        void LaserItem_SensorValueUpdated(object sender, SensorControllerValueUpdatedEventArgs e)
        {
            var laserController = sender as ILaserController;
            OnLaserEnvironmentValueUpdated(laserController, e.Sensors);
        }

        /// <summary>
        /// Only the first EnvironmentData row holding this exact ISensorInfo instance is refreshed.
        /// Update() with no arguments lets the row pull its own new value.
        /// </summary>
        protected void OnEnvironmentValueUpdated(ISensorInfo sensorInfo)
        {
            var ed = _collection.Where(it =>
            {
                var dts = it as EnvironmentData;
                if (dts != null && dts.SensorInfo != null && dts.SensorInfo == sensorInfo)
                {
                    return true;
                }
                return false;
            }).FirstOrDefault();
            if (ed != null)
            {
                var index = _collection.IndexOf(ed);
                _collection[index].Update();
                _collection.ResetItem(index);
            }
        }

        /// <summary>
        /// Called by the polling loop for each DLP on every pass, whether or not its value changed.
        /// </summary>
        private void OnDlpEnvironmentValueUpdated(IDlp dlp)
        {
            var ed = _collection.Where(it =>
            {
                var dts = it as DlpEnvironmentData;
                if (dts?.IDlp != null && dts.IDlp == dlp)
                {
                    return true;
                }
                return false;
            }).FirstOrDefault();
            if (ed != null)
            {
                var index = _collection.IndexOf(ed);
                _collection[index].Update();
                _collection.ResetItem(index);
            }
        }

        /// <summary>
        /// Passes the first reported sensor value to the row. When the event carries no sensors,
        /// the row reads the controller itself through Update().
        /// </summary>
        private void OnLaserEnvironmentValueUpdated(ILaserController laserController,IEnumerable<ISensorInfo> sensors)
        {
            var ed = _collection.Where(it =>
            {
                var dts = it as LaserEnvironmentData;
                if (dts != null && dts.LaserController != null && dts.LaserController == laserController)
                {
                    return true;
                }
                return false;
            }).FirstOrDefault();
            if (ed != null)
            {
                var index = _collection.IndexOf(ed);
                var sensorList = sensors.ToList();
                if (sensorList.Any())
                {
                    // Only the first sensor counts; for example, if the event lists 45.2 and 47.0,
                    // the row gets 45.2.
                    var value = sensorList.FirstOrDefault().Value;

                    _collection[index].Update(value);
                }
                else
                {
                    _collection[index].Update();
                }

                _collection.ResetItem(index);
            }
        }

        /// <summary>
        /// Handles both modes. In temperature mode every reported sensor is passed on, and sensors
        /// without a row are ignored by OnEnvironmentValueUpdated.
        /// </summary>
        void TempController_SensorControllerValueUpdated(object sender, SensorControllerValueUpdatedEventArgs e)
        {
            var sensors = e.Sensors;
            foreach (var sensor in sensors)
            {
                if (_showEnvTempData)
                {
                    OnEnvironmentValueUpdated(sensor);
                }
                else
                {
                    #region DMD
                    // Outside temperature mode only names containing "DMD" are passed on, which
                    // matches the rows Initial created in that mode.
                    if (sensor.Name.Contains("DMD"))
                    {
                        OnEnvironmentValueUpdated(sensor);
                    }
                    #endregion
                }
            }
        }
    }

    /// <summary>
    /// Each instance gets a new Guid when constructed.
    /// </summary>
    public class EnvironmentValueUpdatedEventArgs : EventArgs
    {
        public Guid Guid { get; set; }
        public double Value { get; set; }

        public ISensorInfo SensorInfo { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// When sensorInfo is given, the title argument is ignored; a sensor named Fan with ID 3
        /// gives the title "Fan-3".
        /// </summary>
        public EnvironmentValueUpdatedEventArgs(string title, double value, ISensorInfo sensorInfo = null)
        {
            Guid = Guid.NewGuid();
            this.Value = value;
            if (sensorInfo != null)
            {
                this.SensorInfo = sensorInfo;
                Title = $"{this.SensorInfo.Name}-{this.SensorInfo.ID}";
            }
            else
            {
                Title = title;
            }
        }
    }

    /// <summary>
    /// Shows a laser's total usage time as text. Status is always 0, so this row never signals an
    /// alarm.
    /// </summary>
    public class LaserUsedTimeData : IEnvironmentData
    {
        public string Title { get; set; }

        public string Value { get; set; }

        [Browsable(false)]
        public ISensorInfo SensorInfo { get; set; }

        [Browsable(false)]
        public IDlp IDlp { get; set; }

        [Browsable(false)]
        public ILaserController LaserController { get; set; }

        public int Status { get { return 0; } }
        public void Update()
        {
            if (LaserController != null)
            {
                try
                {
                    // Formats the total time as Update(double) and the constructor do.
                    Value = GetTime(LaserController.GetTotalTime());
                }
                catch (Exception ex)
                {
                    Log.Warn(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Formats a pushed usage time in seconds. It does nothing when no controller is set, so
        /// Value stays null.
        /// </summary>
        public void Update(double value)
        {
            if (LaserController != null)
            {
                try
                {                    
                    Value = GetTime(value);
                }
                catch (Exception ex)
                {
                    Log.Warn(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns a number of seconds into a TimeSpan by adding them to DateTime's default value and
        /// subtracting again. A negative input throws from AddSeconds, and the callers' try blocks
        /// catch and log that.
        /// </summary>
        private string GetTime(double sec)
        {
            var start = new DateTime();
            var tt = start.AddSeconds(sec);
            var ts = tt - start;
            // The thresholds are strict: 90000 s gives 1.04 days, shown as "1天1时"; 5400 s gives
            // "1.5时"; exactly 3600 s is not more than one hour and gives "60.0分"; 90 s gives
            // "1.5分".
            if (ts.TotalDays > 1)
            {
                return System.Math.Floor(ts.TotalDays) + "天" + ts.Hours + "时";
            }
            else if (ts.TotalHours > 1)
            {
                return ts.TotalHours.ToString("F1") + "时";
            }
            else if (ts.TotalMinutes > 1)
            {
                return ts.TotalMinutes.ToString("F1") + "分";
            }
            else
            {
                return ts.TotalSeconds.ToString("F1") + "秒";
            }
        }

        /// <summary>
        /// Without a controller, Title and Value stay null. Otherwise the title is the laser's name
        /// plus a usage suffix.
        /// </summary>
        public LaserUsedTimeData(ILaserController laserController)
        {
            this.LaserController = laserController;

            if (LaserController != null)
            {
                try
                {
                    this.Title = $"{laserController.Name}使用时长";
                    var totalTime = LaserController.GetTotalTime();
                    Value = GetTime(totalTime);
                }
                catch (Exception ex)
                {
                    // A failure while reading the total time leaves "--" as the shown value. The
                    // title is set first inside the same try block.
                    Value = "--";
                    Log.Warn(this, ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Shows a laser's temperature. _value holds the last raw reading for Status, and Value holds
    /// the text that is displayed.
    /// </summary>
    public class LaserEnvironmentData : IEnvironmentData
    {
        private double _value = 0;

        public string Title { get; set; }

        public string Value { get; set; }

        [Browsable(false)]
        public ISensorInfo SensorInfo { get; set; }

        [Browsable(false)]
        public IDlp IDlp { get; set; }

        [Browsable(false)]
        public ILaserController LaserController { get; set; }

        /// <summary>
        /// Status compares the last raw value, including values above 200 that were not displayed,
        /// against the controller's threshold. It calls into LaserController on every read; without
        /// one it reports 0.
        /// </summary>
        public int Status { get { return _value > LaserController?.GetPositiveTemperature() ? 1 : 0; } }

        /// <summary>
        /// Reads the controller's first sensor directly but leaves _value unchanged, so Status
        /// still uses the last pushed or constructed value. With no sensors, FirstOrDefault returns
        /// null, and the exception is caught and logged.
        /// </summary>
        public void Update()
        {
            if (LaserController != null)
            {
                try
                {
                    Value = string.Format("{0:F} ℃", LaserController.Sensors.FirstOrDefault().Refresh());
                }
                catch (Exception ex)
                {
                    Log.Warn(this, ex.Message);
                }
            }
        }

        public void Update(double value)
        {
            if (LaserController != null)
            {
                try
                {
                    // The raw value is stored before the range check, so a reading above 200 still
                    // affects Status.
                    _value = value;

                    // Readings above 200 leave the displayed text at its previous value; for
                    // example, after 45 then 250, the row still shows 45 ℃ while Status compares
                    // 250.
                    if (_value > 200)
                    {
                        return;
                    }

                    Value = string.Format("{0:F} ℃",_value);
                }
                catch (Exception ex)
                {
                    Log.Warn(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Without a controller, Title and Value stay null, _value stays 0, and Status reports 0.
        /// </summary>
        public LaserEnvironmentData(ILaserController laserController)
        {
            this.LaserController = laserController;

            if (LaserController != null)
            {
                try
                {
                    this.Title = $"{laserController.Name}温度";
                    _value = LaserController.Sensors.FirstOrDefault().Refresh();
                    
                    // The first reading is clamped instead of skipped: 215 becomes 0 and is shown
                    // as 0 ℃, because there is no earlier text to keep.
                    if(_value>200)
                    {
                        _value = 0;
                    }

                    Value = string.Format("{0:F} ℃", _value);
                }
                catch (Exception ex)
                {
                    // The interpolation inserts the literal 0, so a failed first read shows "0 ℃".
                    // _value is unchanged by this path.
                    Value = $"{0} ℃";
                    Log.Warn(this, ex.Message);
                }
            }
        }
    }
}

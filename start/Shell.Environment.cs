using System;
using System.Linq;
using System.Threading;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;
using Zennenex.Product.Configuration;
using Zennenex.Product.Plugin;
using Zennenex.Services.Alarm;
using Zennenex.Services.Calibrate;
using Zennenex.Services.Environment;

namespace Zennenex.Start
{
    /// <summary>
    /// The background services the main program starts: environment list and limits, alarms of
    /// temperature and humidity, heartbeat power-off protection, emergency stop, tower light and
    /// the calibration reminder; and the environment commands.
    /// </summary>
    public partial class Shell
    {
        /// <summary>Period of the main window's status timer, ms.</summary>
        private const int StatusPeriod = 500;

        private EnvironmentService _environment;
        private Timer _statusTimer;
        private string _emoButton;
        /// <summary>What the environment's last event said: exposure disabled while temperature or humidity is out of range.</summary>
        private volatile bool _exposureBlocked;

        private void StartEnvironment()
        {
            _environment = EnvironmentService.CreateInstance(SystemConfiguration.Instance.ShowEnvTempData);
            _environment.Start();
            EnvironmentControl.Instance.StatusChanged += (s, ok) => _out.WriteLine("environment status {0}", ok ? "ok" : "out of limits");

            var alarms = TemperatureAndHumidityAlarmService.Instance;
            alarms.AlarmEventHandler += (s, e) =>
            {
                _exposureBlocked = e.Disable;
                _out.WriteLine("exposure {0} by the environment", e.Disable ? "blocked" : "released");
            };
            alarms.TemperatureAlarmHandler(this, EventArgs.Empty);
            _out.WriteLine("acs power-off protection {0}", alarms.AcsPowerAlarm() ? "on" : "off");

            foreach (var switches in PluginHelper.QueryPlugins<ISwitchController>())
            {
                switches.SwitchControllerStatusChanged += (s, e) => e.Switches.ForEach(w =>
                    _out.WriteLine("switch {0}{1} {2}", w.SwitchType, string.IsNullOrEmpty(w.PlatformName) ? "" : " " + w.PlatformName, w.Opened ? "on" : "off"));
            }
            EMOAlarmService.Instance.ButtonEMOStatus += (s, e) =>
            {
                // The button flashes by colour; its text and enabled state are printed when they change.
                var button = string.Format("{0} enable={1}", e.Text, e.Enable);
                if (button != Interlocked.Exchange(ref _emoButton, button))
                {
                    _out.WriteLine("emo button {0}", button);
                }
            };
            EMOAlarmService.Instance.AcsEmgStatusChanged += on => _out.WriteLine("acs emergency {0}", on ? "on" : "off");
            // The main window's status timer.
            _statusTimer = new Timer(_ =>
            {
                try
                {
                    EMOAlarmService.Instance.CheckMachineStatus(this, EventArgs.Empty);
                    TowerLightService.Instance.CheckMachineStatus(this, EventArgs.Empty);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    _out.WriteLine("error: status timer: {0}", ex.Message);
                }
            }, null, 0, StatusPeriod);

            AutoCalibrateService.Instance.ShowFormCalibrationEventHandler += (s, e) =>
                _out.WriteLine("calibration reminder (auto start {0})", AutoCalibrateService.Instance.IsAutoStartCalib);
            AutoCalibrateService.Instance.Start();
        }

        private void StopEnvironment()
        {
            _statusTimer?.Dispose();
        }

        private void Env(string[] args)
        {
            foreach (IEnvironmentData row in _environment.List)
            {
                _out.WriteLine("{0}: {1}", row.Title, row.Value);
            }
        }

        private void Calib(string[] args)
        {
            AutoCalibrateService.Instance.ShowFormCalibrate(true);
        }
    }
}

/*
 * A process-wide singleton polls every ten seconds and raises ShowFormCalibrationEventHandler once
 * the next-calibration tick stored in the registry has passed. The same event can also be raised
 * on demand through ShowFormCalibrate. IsAutoStartCalib tells subscribers which of these two paths
 * raised it. Start and Stop control the timer, and the _stopped flag keeps the tick handler from
 * restarting polling after Stop.
 */
using System;
using System.Timers;
using Zennenex.Kernal.Logs;
using Zennenex.Kernal.Utity;
using Zennenex.Product.Configuration;

namespace Zennenex.Services.Calibrate
{
    public class AutoCalibrateService
    {
        /// <summary>
        /// The interval is in milliseconds, and nothing ticks until Start is called.
        /// </summary>
        private readonly Timer _autoCaliTimer = new Timer { Interval = 10000 };
        private static AutoCalibrateService _instance;
        private static readonly object SyncObject = new object();
        public bool IsAutoCalibrating { get; set; }
        public bool IsExceedLimit { get; set; } = false;
        public bool IsAutoStartCalib { get; private set; }
        /// <summary>
        /// This is volatile because System.Timers.Timer raises Elapsed on a thread-pool thread,
        /// while Stop may run on another thread.
        /// </summary>
        private volatile bool _stopped;
        private AutoCalibrateService()
        {
            _autoCaliTimer.Elapsed += OnAutoCalibrateTimerTick;
        }
        ~AutoCalibrateService()
        {
            _autoCaliTimer?.Dispose();
        }

        public long NextRemindTicks
        {
            // When the registry has no value, the default is one minute in the past, so the first
            // check treats the reminder as already due.
            get { return Convert.ToInt64(RegistryHelper.GetValue("NextCalibrationTick", DateTime.Now.AddMinutes(-1).Ticks)); }
        }

        public static AutoCalibrateService Instance
        {
            get
            {
                lock (SyncObject)
                {
                    // The lock ensures only one instance is created even if several threads read
                    // Instance at once.
                    return _instance ?? (_instance = new AutoCalibrateService());
                }
            }
        }

        public void Start()
        {
            _stopped = false;
            if (_autoCaliTimer != null)
                _autoCaliTimer.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _autoCaliTimer.Stop();
        }

        private void OnAutoCalibrateTimerTick(object sender, EventArgs e)
        {
            // An interval below 0.001 means auto calibration is off. These early returns happen
            // before the timer is stopped, so polling simply continues.
            if (IsAutoCalibrating || SystemConfiguration.Instance.AutoCalibrationInterval < 0.001)
                return;
            // Stopping before raising the event keeps later ticks from re-entering while a slow
            // subscriber is still running.
            _autoCaliTimer.Stop();
            try
            {
                if (NextRemindTicks < DateTime.Now.Ticks)
                {
                    // False marks this raise as a reminder rather than a request to start
                    // calibration automatically.
                    IsAutoStartCalib = false;
                    ShowFormCalibrationEventHandler?.Invoke(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                Log.Error(typeof(AutoCalibrateService), ex);
            }
            finally
            {
                // Restarting in finally keeps the polling alive even after a subscriber throws,
                // unless Stop was called meanwhile.
                if (!_autoCaliTimer.Enabled && !_stopped)
                    _autoCaliTimer.Start();
            }
        }

        public void ShowFormCalibrate(bool isAutoStartCalib)
        {
            // This is set before raising the event so that subscribers read the caller's choice.
            IsAutoStartCalib = isAutoStartCalib;
            ShowFormCalibrationEventHandler?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// This is a public delegate field rather than an event, so outside code can also invoke it
        /// or replace it.
        /// </summary>
        public EventHandler ShowFormCalibrationEventHandler;
    }
}

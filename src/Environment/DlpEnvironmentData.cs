/*
 * Wraps one IDlp module as a display entry: the constructor takes a first reading, Update
 * refreshes it, and Status compares the stored reading with the module's limits. Each reading goes
 * into _value and then into the Value text with a ℃ suffix.
 */
using System;

namespace Zennenex.Services.Environment
{
    using System.ComponentModel;

    using Zennenex.Kernal.Logs;
    using Zennenex.Plugin.Common.Plugins.DLP;
    using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
    using Zennenex.Plugin.Common.Plugins.Laser;

    public class DlpEnvironmentData : IEnvironmentData
    {
        /// <summary>
        /// Last reading from Refresh. Status reads it, and it stays 0 until a connected module has
        /// been read.
        /// </summary>
        private double _value = 0;
        public DlpEnvironmentData(IDlp dlp)
        {
            this.IDlp = dlp;
            // With a null module nothing is set, so Title and Value stay null. A disconnected
            // module gets only the zero text and no Title.
            if (this.IDlp != null && !this.IDlp.IsConnected)
            {
                Value = "0 ℃";
            }
            else if (this.IDlp != null)
            {
                try
                {
                    Title = this.IDlp.Name ?? "";
                    _value = this.IDlp.Refresh();
                    // In the constructor a reading above 200 is shown as zero. For example,
                    // Refresh returning 250 gives "0.00 ℃", while 36.5 gives "36.50 ℃".
                    if (_value > 200)
                    {
                        _value = 0;
                    }
                    Value = String.Format("{0:F} ℃", _value);
                }
                catch (Exception ex)
                {
                    Value = "0 ℃";
                    Log.Warn(this, ex.Message);
                }
            }
        }
        public string Title { get; set; }
        public string Value { get; set; }
        [Browsable(false)]
        public ISensorInfo SensorInfo { get; set; }
        [Browsable(false)]
        public IDlp IDlp { get; set; }
        [Browsable(false)]
        public ILaserController LaserController { get; set; }
        /// <summary>
        /// Returns 1 when outside the module's limits, otherwise 0 (also with a null module). It
        /// uses the stored reading even when that reading was above 200.
        /// </summary>
        public int Status
        {
            get
            {
                if (_value > IDlp?.PositiveLimit || _value < this.IDlp?.NegativeLimit)
                {
                    return 1;
                }
                else
                    return 0;
            }
        }
        public void Update()
        {
            if (IDlp != null)
            {
                if (!this.IDlp.IsConnected)
                {
                    Value = "0 ℃";
                }
                else
                {
                    try
                    {
                        _value = IDlp.Refresh();
                        if (_value > 200)
                        {
                            // Unlike the constructor, a reading above 200 keeps the previous Value
                            // text. _value already holds the new reading, so Status judges that
                            // reading.
                            return;
                        }
                        Value = String.Format("{0:F} ℃", _value);
                    }
                    catch (Exception ex)
                    {
                        // A failing Refresh leaves both _value and Value as they were.
                        Log.Warn(this, ex.Message);
                    }
                }
            }
        }
        public void Update(double value)
        {
        }
    }
}

/*
 * Wraps one ISensorInfo as a display entry. The constructor copies its name and formats a first
 * reading, and Update turns the current value into text with a unit chosen by sensor type. Status
 * judges the value read at call time as 1 (out of range) or 0, using either the sensor's own
 * limits or configured environment limits.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Zennenex.Entities.Enums;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common.Plugins.DLP;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Laser;
using Zennenex.Product.Configuration;

namespace Zennenex.Services.Environment
{
    public class EnvironmentData : IEnvironmentData
    {
        public EnvironmentData(ISensorInfo sensorInfo)
        {
            this.SensorInfo = sensorInfo;

            // A null sensor leaves Title and Value null.
            if (this.SensorInfo != null)
            {
                Title = this.SensorInfo.Name;
                Update();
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
        public int Status
        {
            get
            {
                int v_Status = 0;
                // A null SensorInfo, which the constructor allows, reports 0 as an unknown type does.
                double v_Value = this.SensorInfo?.Value ?? 0;

                switch (this.SensorInfo?.SensorType)
                {
                    case SensorType.温度传感器:

                        // Temperature sensors whose Name contains "DMD" use the sensor's own
                        // limits. Every other temperature sensor uses the configured environment
                        // range; for example, 31 against an EnvironmentTemperatureMax of 30 gives
                        // 1.
                        if (this.SensorInfo.Name.Contains("DMD"))
                            if (v_Value > this.SensorInfo.PositiveLimit || v_Value < this.SensorInfo.NegativeLimit)
                            {
                                v_Status = 1;
                            }
                            else
                            {
                                v_Status = 0;
                            }
                        else
                        {
                            if (v_Value > JudgeConfiguration.Instance.EnvironmentTemperatureMax || v_Value < JudgeConfiguration.Instance.EnvironmentTemperatureMin)
                            {
                                v_Status = 1;
                            }
                            else
                            {
                                v_Status = 0;
                            }
                        }
                        break;
                    case SensorType.湿度传感器:
                        // Humidity also uses configured thresholds rather than the sensor's
                        // limits.
                        if (v_Value > JudgeConfiguration.Instance.EnvironmentHumidityThresholdMax || v_Value < JudgeConfiguration.Instance.EnvironmentHumidityThresholdMin)
                        {
                            v_Status = 1;
                        }
                        else
                        {
                            v_Status = 0;
                        }
                        break;
                    case SensorType.流量检测器:
                    case SensorType.气阻传感器:
                        // These two types use the sensor's own limits, and 水阻传感器 below applies the
                        // same test.
                        if (v_Value > this.SensorInfo.PositiveLimit || v_Value < this.SensorInfo.NegativeLimit)
                        {
                            v_Status = 1;
                        }
                        else
                        {
                            v_Status = 0;
                        }
                        break;
                    case SensorType.水阻传感器:
                        if (v_Value > this.SensorInfo.PositiveLimit || v_Value < this.SensorInfo.NegativeLimit)
                        {
                            v_Status = 1;
                        }
                        else
                        {
                            v_Status = 0;
                        }
                        break;
                    // Unknown and unlisted types report 0.
                    case SensorType.未知:
                        break;
                    default:
                        break;
                }
                // Status reads SensorInfo.Value on each call, while the Value text is only as
                // fresh as the last Update. The two can disagree, for example after a reading
                // above 200.
                return v_Status;
            }
        }

 

        public void Update()
        {
            if (this.SensorInfo != null)
            {

                double v_Value = this.SensorInfo.Value;
                // A reading above 200 leaves the previous text untouched, which is null if no
                // earlier reading got through.
                if (v_Value > 200)
                {
                    return;
                }
                // {0:F} rounds to two decimals; for example, a 湿度传感器 reading of 45.678 shows as
                // "45.68 %".
                switch (this.SensorInfo.SensorType)
                {
                    case SensorType.温度传感器:
                        {
                            Value = String.Format("{0:F} ℃", v_Value);
                        }
                        break;
                    case SensorType.气阻传感器:
                        Value = String.Format("{0:F} KPa", v_Value);
                        break;
                    case SensorType.湿度传感器:
                        Value = String.Format("{0:F} %", v_Value);
                        break;
                    case SensorType.水阻传感器:
                        Value = String.Format("{0:F} L/min", v_Value);
                        break;
                    case SensorType.流量检测器:
                        // A 流量检测器 gets no text here, so its Value stays as before, though Status
                        // still judges it.
                        break;
                    case SensorType.未知:
                        break;
                    default:
                        break;
                }
            }
        }

        public void Update(double value)
        {
        }

    }
}

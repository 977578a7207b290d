using System;
using System.ComponentModel;

namespace Zennenex.Entities.Enums
{
    /// <summary>Kind of sensor; tested as flags, so one sensor may be of several kinds.</summary>
    [Flags]
    public enum SensorType
    {
        [Description("未知")]
        未知 = 0,
        [Description("温度传感器")]
        Temperature = 1,
        温度传感器 = 1,
        [Description("湿度传感器")]
        Humidity = 2,
        湿度传感器 = 2,
        /// <summary>
        /// A device's own probe (the DMD probes, the environment thermometers): a temperature
        /// sensor, so that the environment list shows its reading in ℃.
        /// </summary>
        [Description("温度传感器")]
        Sensor = Temperature,
        [Description("版本")]
        Version = 8,
        [Description("相机温度")]
        CameraTemp = 16,
        [Description("控制室温度")]
        ControlRoomTem = 32,
        [Description("控制室湿度")]
        ControlRoomHum = 64,
        [Description("真空")]
        Vacuum = 128,
        [Description("真空管道")]
        VacuumPipe = 256,
        [Description("流量检测器")]
        流量检测器 = 512,
        [Description("气阻传感器")]
        气阻传感器 = 1024,
        [Description("水阻传感器")]
        水阻传感器 = 2048
    }
}

/*
 * Declares one environment entry: a title and text value, the sensor, DLP or laser source behind
 * it, a read-only Status, and two Update overloads, one taking a number.
 */
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;
using Zennenex.Plugin.Common.Plugins.Laser;

namespace Zennenex.Services.Environment
{
    /// <summary>
    /// 环境参数
    /// </summary>
    public interface IEnvironmentData
    {
        string Title { get; set; }
        string Value { get; set; }
        ISensorInfo SensorInfo { get; set; }
        Zennenex.Plugin.Common.Plugins.DLP.IDlp IDlp { get; set; }
        ILaserController LaserController { get; set; }

        int Status { get; }

        void Update();

        void Update(double value);
    }
}

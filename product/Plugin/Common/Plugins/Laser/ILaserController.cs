using System;
using Zennenex.Plugin.Common.Plugins.Cameras.Align;
using Zennenex.Plugin.Common.Plugins.Electrolic.Sensor;

namespace Zennenex.Plugin.Common.Plugins.Laser
{
    /// <summary>
    /// The exposure light source of a DLP engine. Its sensors are its temperatures.
    /// </summary>
    public interface ILaserController : ISensorController
    {
        /// <summary>Output power while on, W; 0 when off.</summary>
        double CurrentPower { get; }

        void OpenLaserByPower(double power);

        void OpenLaserByCurrent(double current);

        void CloseLaser();

        /// <summary>Accumulated on-time, seconds.</summary>
        double GetTotalTime();

        /// <summary>Upper temperature limit, °C.</summary>
        double GetPositiveTemperature();

        /// <summary>Raised when the accumulated on-time changes.</summary>
        event EventHandler<UsedTimeUpdateEventArgs> UsedTimeUpdated;
    }
}

using System.Collections.Generic;
using Zennenex.CommonUI.Graph;

namespace Zennenex.Plugin.Common.Plugins.Laser.Led
{
    /// <summary>
    /// A mixed-wavelength LED light source: one output split over several channels
    /// (wavelengths) in a proportion.
    /// </summary>
    public interface ILedController : ILaserController
    {
        /// <summary>Per channel, the lowest maximum power among all LED controllers (W).</summary>
        List<double> ChannelMinPowerAmongControllers { set; }

        /// <summary>What to do when a channel's share exceeds its maximum.</summary>
        EnergyDistributeMode DistributeModeBeyondEnergy { set; }

        /// <summary>Shares of the channels, e.g. "1:2:1".</summary>
        string ChannelProportion { set; }

        List<double> CurrentChannelPower { get; }

        List<double> CurrentChannelCurrent { get; }
    }

    /// <summary>LED source with high-power channels that report their driver state.</summary>
    public interface IHighPowerLedController : ILedController
    {
        /// <summary>Wavelength (nm) of each channel.</summary>
        List<int> HighPowerLeds { get; }

        /// <summary>Current each channel's driver reports.</summary>
        List<double> CurrentChannelCurrentInController { get; }

        /// <summary>Reported minus requested current per channel.</summary>
        List<double> CurrentChannelCurrentDiff { get; }

        List<bool> CurrentChannelEnable { get; }
    }

    /// <summary>LED source whose channels are driven by analogue outputs.</summary>
    public interface IAnalogueMixedLedController : ILedController
    {
        /// <summary>Wavelength (nm) of each channel.</summary>
        List<int> AnalogueMixedLeds { get; }
    }
}

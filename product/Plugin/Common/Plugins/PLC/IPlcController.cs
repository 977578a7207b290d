using System;
using System.Collections.Generic;
using Zennenex.Plugin.Common.Plugins.Electrolic.Switch;

namespace Zennenex.Plugin.Common.Plugins.PLC
{
    /// <summary>
    /// The PLC that links this machine with the transfer machines and the upstream machine
    /// (online production). Platform names are table names.
    /// </summary>
    public interface IPlcController : IPlugin
    {
        /// <summary>Where in the line this machine's PLC sits.</summary>
        PlcLocation PlcLocation { get; }

        /// <summary>Error text of the last failed read or write.</summary>
        string LastErrMsg { get; }

        List<PlcAddr> PlcAddrs { get; }

        /// <summary>Scale pairs between upstream and this machine's tables.</summary>
        List<PlcScale> PlcScales { get; }

        /// <summary>Transfer machine signals.</summary>
        List<SwitchInfo> PlcSwitchs { get; }

        event EventHandler<PlcSwitchControllerStatusChangedEventArgs> OnSwitchControllerStatusChanged;

        /// <summary>Board number on the table's transfer; 0 = no board, -1 = read failed.</summary>
        int ReadLayerNum(string platformName);

        bool WriteLayerNum(string platformName, int boardNumber);

        /// <summary>Writes the exposure result: 1 OK, 2 NG, 0 cleared.</summary>
        bool TellLayerResult(string platformName, ushort result);

        /// <summary>1 when the transfer has finished unloading the blank.</summary>
        int ReadBlankComplete(string platformName);

        /// <summary>1 = exposure start, otherwise calibration start.</summary>
        int ReadStartType();

        /// <summary>Board request signal of the table.</summary>
        void AskBoard(string platformName, bool value);

        void WriteLDIStatus(ushort status);

        void NormalInfo(string message);

        void ErrorInfo(string message);

        /// <summary>Upstream production records whose key equals value.</summary>
        List<T> GetExposureInfo<T>(Func<T, object> key, object value);

        /// <summary>Upstream records of T, ordered by orderBy.</summary>
        List<T> GetJobInfo<T>(Func<T, object> orderBy);
    }

    public enum PlcLocation
    {
        None = 0,
        /// <summary>Upstream machine of a line.</summary>
        Up = 1,
        /// <summary>Downstream machine of a line.</summary>
        Down = 2,
        Online = 3,
        /// <summary>PLC at board in and board out of this machine.</summary>
        BeforeAfterExposure = 4,
        Server = 5
    }

    /// <summary>A PLC address.</summary>
    public class PlcAddr
    {
        public string AddrName { get; set; }
    }

    /// <summary>Scale factors from an upstream table to a table of this machine.</summary>
    public class PlcScale
    {
        public string UpPlatformName { get; set; }

        public string DownPlatformName { get; set; }

        public double ScaleX { get; set; }

        public double ScaleY { get; set; }
    }
}

using Zennenex.Kernal.Thread;

namespace Zennenex.Plugin.Common.Plugins.Door
{
    /// <summary>The machine's loading door.</summary>
    public interface IDoorController : IPlugin
    {
        /// <summary>Normal when the door is closed and locked.</summary>
        DoorStatus Status { get; }

        /// <summary>Starts opening; the handle completes when the door is open.</summary>
        ZennenexHandle Open();

        /// <summary>Starts closing; the handle completes when the door is closed.</summary>
        ZennenexHandle Close();
    }

    public enum DoorStatus
    {
        /// <summary>Closed and locked.</summary>
        Normal = 0,
        Opened = 1,
        /// <summary>Moving between open and closed.</summary>
        Moving = 2
    }
}

namespace Zennenex.Plugin.Common.Plugins.Electrolic
{
    /// <summary>
    /// Heartbeat power-off protection: the controller switches the lasers off when the
    /// heartbeats stop.
    /// </summary>
    public interface IWatchDog : IPlugin
    {
        /// <summary>Loads the watchdog program; false when it cannot.</summary>
        bool InitializeWatchDog();

        /// <summary>Starts the watchdog program.</summary>
        void RunWatchDog();

        void WatchDogHeartBeat();

        /// <summary>Puts the original program back into buffer 3 (stops the protection).</summary>
        bool RecoveryBuffer3(string program);
    }
}

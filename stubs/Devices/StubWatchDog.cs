// Stand-in for the heartbeat power-off protection program the motion controller runs in its
// buffer 3 (switches the lasers off when the heartbeats stop).
using System;
using Newtonsoft.Json;
using Zennenex.Plugin.Common.Plugins.Electrolic;

namespace Zennenex.Stubs.Devices
{
    /// <summary>
    /// Holds the watchdog program only as a string: InitializeWatchDog loads it, RunWatchDog
    /// requires that load, heartbeats are only counted while running, and nothing acts when they
    /// stop.
    /// </summary>
    public class StubWatchDog : StubPlugin, IWatchDog
    {
        private readonly object _lock = new object();
        private string _buffer3 = string.Empty;
        private bool _loaded;
        private bool _running;
        private long _heartBeats;

        /// <summary>The watchdog program written into buffer 3.</summary>
        [JsonProperty]
        public string Program { get; private set; } = "WATCHDOG";

        public bool InitializeWatchDog()
        {
            lock (_lock)
            {
                if (!Initialized || string.IsNullOrEmpty(Program)) return false;
                _buffer3 = Program;
                _loaded = true;
                _running = false;
                return true;
            }
        }

        public void RunWatchDog()
        {
            lock (_lock)
            {
                if (!_loaded) throw new InvalidOperationException("watchdog program not loaded in buffer 3");
                _running = true;
            }
        }

        public void WatchDogHeartBeat()
        {
            lock (_lock)
            {
                if (_running) _heartBeats++;
            }
        }

        public bool RecoveryBuffer3(string program)
        {
            lock (_lock)
            {
                if (!Initialized) return false;
                _buffer3 = program ?? string.Empty;
                _loaded = false;
                _running = false;
                return true;
            }
        }

        #region Sim inputs

        /// <summary>The program's state, for the sim command to print.</summary>
        public string Describe()
        {
            lock (_lock)
            {
                return $"{Name} loaded={_loaded} running={_running} heartBeats={_heartBeats} buffer3={(_buffer3.Length == 0 ? "(empty)" : _buffer3)}";
            }
        }

        #endregion
    }
}

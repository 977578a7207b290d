using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Zennenex.Kernal.Core
{
    /// <summary>Clock text for traces and named stopwatches.</summary>
    public static class XTimer
    {
        private static readonly ConcurrentDictionary<string, Stopwatch> _timers = new ConcurrentDictionary<string, Stopwatch>();

        public static DateTime Now => DateTime.Now;

        public static string DateTimeText => Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        /// <summary>Starts (or restarts) the named stopwatch.</summary>
        public static void SetTimer(string name)
        {
            _timers[name] = Stopwatch.StartNew();
        }

        /// <summary>Milliseconds since SetTimer for the name, removing it; -1 when it was not set.</summary>
        public static double RemoveTimer(string name)
        {
            return _timers.TryRemove(name, out var watch) ? watch.Elapsed.TotalMilliseconds : -1;
        }
    }
}

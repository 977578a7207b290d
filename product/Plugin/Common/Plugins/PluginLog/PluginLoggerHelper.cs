using System;
using Zennenex.Kernal.Logs;

namespace Zennenex.Plugin.Common.Plugins.PluginLog
{
    /// <summary>
    /// Log helpers for plugin and device errors; they write to the product log.
    /// </summary>
    public static class PluginLoggerHelper
    {
        public static void Error(object sender, string message)
        {
            Log.Error(sender, message);
        }

        /// <summary>
        /// Logs an exception with its whole chain of inner exceptions and their stack traces.
        /// </summary>
        public static void StackInfoDetail(object sender, Exception ex, string message = "")
        {
            var text = message;
            for (var e = ex; e != null; e = e.InnerException)
            {
                text += Environment.NewLine + e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace;
            }
            Log.Error(sender, text, ex);
        }
    }
}

using System;
using System.IO;
using Zennenex.Kernal.Utity;

namespace Zennenex.Kernal.Logs
{
    /// <summary>
    /// The application log: one line per entry, appended to logs/yyyy-MM-dd.log beside configs.
    /// The sender is shown by name: a string as it is, a Type by its name, anything else by its
    /// type name.
    /// </summary>
    public static class Log
    {
        private static readonly object _sync = new object();

        public static void Info(object sender, string message) => Write("INFO", sender, message, null);

        public static void Warn(object sender, string message) => Write("WARN", sender, message, null);

        public static void Warn(object sender, string message, Exception ex) => Write("WARN", sender, message, ex);

        public static void Error(object sender, string message) => Write("ERROR", sender, message, null);

        public static void Error(object sender, string message, Exception ex) => Write("ERROR", sender, message, ex);

        public static void Error(object sender, Exception ex) => Write("ERROR", sender, ex?.Message, ex);

        private static void Write(string level, object sender, string message, Exception ex)
        {
            var name = sender as string ?? (sender as Type)?.Name ?? sender?.GetType().Name ?? "-";
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, name, message,
                ex == null ? string.Empty : System.Environment.NewLine + ex);
            try
            {
                lock (_sync)
                {
                    Directory.CreateDirectory(FileSystem.LogsPath);
                    File.AppendAllText(Path.Combine(FileSystem.LogsPath, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line + System.Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // A log that cannot be written must not stop the caller.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;

namespace Zennenex.Kernal.Utity
{
    /// <summary>Folders beside the program's folder: configs (settings and data), logs and tmp.</summary>
    public static class FileSystem
    {
        public static string ConfigsPath => Beside("configs");

        public static string LogsPath => Beside("logs");

        /// <summary>tmp/part1/part2/... beside the program's folder, created if missing.</summary>
        public static string GetTmpDirectory(params string[] parts)
        {
            var path = Path.Combine(new[] { Beside("tmp") }.Concat(parts.Where(p => !string.IsNullOrEmpty(p))).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Beside(string folder) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", folder));
    }
}

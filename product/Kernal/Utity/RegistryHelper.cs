/*
 * Persists settings as one JSON object of name-to-value pairs, rereading the whole file on every
 * get and rewriting it whole on every set, with one lock serialising both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Zennenex.Kernal.Utity
{
    /// <summary>
    /// Persistent named settings values (the Windows registry's role), kept in configs/registry.json.
    /// </summary>
    public static class RegistryHelper
    {
        private static readonly object _sync = new object();

        private static string FilePath => Path.Combine(FileSystem.ConfigsPath, "registry.json");

        /// <summary>The stored value (numbers come back as long or double), or defaultValue when unset.</summary>
        public static object GetValue(string name, object defaultValue)
        {
            lock (_sync)
            {
                // A key stored with a null value also yields defaultValue.
                return Load().TryGetValue(name, out var value) && value != null ? value : defaultValue;
            }
        }

        public static void SetValue(string name, object value)
        {
            lock (_sync)
            {
                // Loading, changing and writing stay inside one lock, so two setters in this
                // process cannot drop each other's keys.
                var values = Load();
                values[name] = value;
                Directory.CreateDirectory(FileSystem.ConfigsPath);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }

        private static Dictionary<string, object> Load()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, object>();
            // A missing file and a file holding JSON null both give an empty map.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>();
        }
    }
}

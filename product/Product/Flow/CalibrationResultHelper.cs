using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Zennenex.CalibrationLib;
using Zennenex.Kernal.Utity;

namespace Zennenex.Product.Flow
{
    /// <summary>
    /// Gives the calibration results of the machine. The results of a type are kept as a JSON list
    /// in configs/calibration/&lt;type name&gt;.json, read on first use and cached; a missing file
    /// means no results of that type.
    /// </summary>
    public static class CalibrationResultHelper
    {
        private static readonly Dictionary<Type, IList> _cache = new Dictionary<Type, IList>();

        public static List<T> GetResults<T>() where T : CalibrationResultBase
        {
            return GetResults<T>(null);
        }

        /// <param name="predicate">Filter, or null for all results.</param>
        /// <param name="onlyValid">Skip results marked invalid.</param>
        /// <param name="reload">Read the file again instead of using the cached results.</param>
        public static List<T> GetResults<T>(Func<T, bool> predicate, bool onlyValid = false, bool reload = false) where T : CalibrationResultBase
        {
            IEnumerable<T> results = Load<T>(reload);
            if (onlyValid) results = results.Where(r => r.Valid);
            if (predicate != null) results = results.Where(predicate);
            return results.ToList();
        }

        /// <summary>The first result that matches, or null.</summary>
        public static T GetResult<T>(Func<T, bool> predicate, bool onlyValid = false) where T : CalibrationResultBase
        {
            return GetResults(predicate, onlyValid).FirstOrDefault();
        }

        /// <summary>Writes all cached results of the type of <paramref name="result"/> back to its file.</summary>
        internal static void Save<T>(T result) where T : CalibrationResultBase
        {
            lock (_cache)
            {
                var results = Load<T>(false);
                if (!results.Contains(result)) results.Add(result);
                var path = GetPath(typeof(T));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(results, Formatting.Indented));
            }
        }

        private static List<T> Load<T>(bool reload)
        {
            lock (_cache)
            {
                if (reload || !_cache.TryGetValue(typeof(T), out var list))
                {
                    var path = GetPath(typeof(T));
                    list = File.Exists(path)
                        ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) ?? new List<T>()
                        : new List<T>();
                    _cache[typeof(T)] = list;
                }
                return (List<T>)list;
            }
        }

        private static string GetPath(Type type)
        {
            return Path.Combine(FileSystem.ConfigsPath, "calibration", type.Name + ".json");
        }
    }
}

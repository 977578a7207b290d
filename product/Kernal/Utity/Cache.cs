using System.Collections.Concurrent;

namespace Zennenex.Kernal.Utity
{
    /// <summary>Process-wide named values kept in memory between flow passes.</summary>
    public static class Cache
    {
        private static readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        /// <summary>The stored value, or defaultValue when the key is unset or holds another type.</summary>
        public static T Get<T>(string key, T defaultValue)
        {
            return _values.TryGetValue(key, out var value) && value is T t ? t : defaultValue;
        }

        public static void Set<T>(string key, T value)
        {
            _values[key] = value;
        }
    }
}

/*
 * Reads an object's property by name through one shared instance, caching each type-and-name
 * lookup so repeated reads skip the reflection search.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Zennenex.Plugin.Common.Plugins.DLP
{
    /// <summary>Reads properties by name, caching the property lookups per type.</summary>
    public class DynamicMethodAccessor
    {
        public static DynamicMethodAccessor Instance { get; } = new DynamicMethodAccessor();

        private readonly ConcurrentDictionary<(Type, string), PropertyInfo> _properties = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        public object GetValue(object instance, string propertyName)
        {
            var property = _properties.GetOrAdd((instance.GetType(), propertyName), k => k.Item1.GetProperty(k.Item2));
            // A failed lookup is cached as null too, so each later read of that name fails here
            // without searching again.
            if (property == null)
                throw new ArgumentException(instance.GetType().Name + " has no property " + propertyName);
            return property.GetValue(instance, null);
        }
    }
}

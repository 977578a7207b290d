using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennenex.Kernal.Logs;
using Zennenex.Plugin.Common;

namespace Zennenex.Product.Plugin
{
    /// <summary>
    /// Loads the device plugins and answers queries for them.
    /// <para>
    /// configs/plugins.json is a JSON array, one object per plugin, in the order they are
    /// loaded and initialised:
    /// <code>
    /// [
    ///   {
    ///     "name": "MotionController",                       // plugin Name (src looks cameras up by it)
    ///     "type": "Zennenex.Stubs.Devices.MotionController", // full type name; must implement IPlugin
    ///     "assembly": "Zennenex.Stubs.dll",                 // file beside the running program
    ///     "enable": true,                                   // disabled plugins are loaded, not initialised
    ///     "settings": { "Axes": [ ... ] }                   // optional; populated onto the instance
    ///   }
    /// ]
    /// </code>
    /// "settings" is applied with JsonConvert.PopulateObject before Name and Enable are set.
    /// </para>
    /// <para>
    /// Start: <see cref="LoadPlugins"/> then <see cref="InitializePlugins"/>.
    /// Queries without a filter return every loaded plugin (callers check Enable/Initialized).
    /// </para>
    /// </summary>
    public static class PluginHelper
    {
        #region Entries

        private class PluginEntry
        {
            public IPlugin Plugin;
            public FilterAddonState State;
        }

        private class PluginConfig
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("assembly")]
            public string Assembly { get; set; }

            [JsonProperty("enable")]
            public bool Enable { get; set; } = true;

            [JsonProperty("settings")]
            public JObject Settings { get; set; }
        }

        private static readonly object _lock = new object();
        private static readonly List<PluginEntry> _entries = new List<PluginEntry>();

        #endregion

        #region Loading

        /// <summary>
        /// Reads the plugin list and creates every plugin in it. A plugin that cannot be created
        /// is logged and left out. Returns the number of plugins loaded.
        /// </summary>
        public static int LoadPlugins(string configFile)
        {
            var configs = JsonConvert.DeserializeObject<List<PluginConfig>>(File.ReadAllText(configFile)) ?? new List<PluginConfig>();
            var loaded = 0;
            foreach (var config in configs)
            {
                try
                {
                    var plugin = CreatePlugin(config);
                    lock (_lock)
                    {
                        if (_entries.Any(e => e.Plugin.Name == config.Name))
                            throw new InvalidOperationException("duplicate plugin name " + config.Name);
                        _entries.Add(new PluginEntry
                        {
                            Plugin = plugin,
                            State = FilterAddonState.Loaded | (config.Enable ? FilterAddonState.Enabled : 0)
                        });
                    }
                    loaded++;
                    Log.Info(typeof(PluginHelper), $"plugin {config.Name} loaded ({config.Type}, enable={config.Enable})");
                }
                catch (Exception ex)
                {
                    Log.Error(typeof(PluginHelper), $"plugin {config.Name} ({config.Type}) failed to load: {ex.Message}", ex);
                }
            }
            return loaded;
        }

        private static IPlugin CreatePlugin(PluginConfig config)
        {
            if (string.IsNullOrEmpty(config.Name) || string.IsNullOrEmpty(config.Type) || string.IsNullOrEmpty(config.Assembly))
                throw new InvalidDataException("name, type and assembly are required");

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.Assembly);
            var type = Assembly.LoadFrom(path).GetType(config.Type, true);
            if (!(Activator.CreateInstance(type) is IPlugin plugin))
                throw new InvalidCastException(config.Type + " does not implement " + typeof(IPlugin).FullName);

            if (config.Settings != null)
                JsonConvert.PopulateObject(config.Settings.ToString(), plugin);
            plugin.Name = config.Name;
            plugin.Enable = config.Enable;
            return plugin;
        }

        /// <summary>
        /// Initialises the enabled plugins not yet initialised, in file order. A plugin whose
        /// Initialize throws is logged and stays not Running. Returns the number now running.
        /// </summary>
        public static int InitializePlugins()
        {
            List<PluginEntry> pending;
            lock (_lock)
            {
                pending = _entries.Where(e => e.State.HasFlag(FilterAddonState.Enabled) && !e.State.HasFlag(FilterAddonState.Initialized)).ToList();
            }
            foreach (var entry in pending)
            {
                try
                {
                    entry.Plugin.Initialize();
                    lock (_lock)
                    {
                        entry.State |= FilterAddonState.Initialized | FilterAddonState.Running;
                    }
                    Log.Info(typeof(PluginHelper), $"plugin {entry.Plugin.Name} running");
                }
                catch (Exception ex)
                {
                    Log.Error(typeof(PluginHelper), $"plugin {entry.Plugin.Name} failed to initialize: {ex.Message}", ex);
                }
            }
            lock (_lock)
            {
                return _entries.Count(e => e.State.HasFlag(FilterAddonState.Running));
            }
        }

        #endregion

        #region Queries

        /// <summary>First loaded plugin of type T, or null.</summary>
        public static T QueryPlugin<T>() where T : class
        {
            return QueryPlugins<T>().FirstOrDefault();
        }

        /// <summary>First plugin of type T in the state, or null.</summary>
        public static T QueryPlugin<T>(FilterAddonState state) where T : class
        {
            return QueryPlugins<T>(state).FirstOrDefault();
        }

        /// <summary>The plugin of type T with the name, if it is in the state; otherwise null.</summary>
        public static T QueryPlugin<T>(string name, FilterAddonState state) where T : class
        {
            return QueryPlugins<T>(state).FirstOrDefault(p => ((IPlugin)p).Name == name);
        }

        /// <summary>Every loaded plugin of type T, in file order.</summary>
        public static List<T> QueryPlugins<T>() where T : class
        {
            return QueryPlugins<T>(FilterAddonState.Loaded);
        }

        /// <summary>Every plugin of type T that has all flags of the state, in file order.</summary>
        public static List<T> QueryPlugins<T>(FilterAddonState state) where T : class
        {
            lock (_lock)
            {
                return _entries.Where(e => (e.State & state) == state).Select(e => e.Plugin).OfType<T>().ToList();
            }
        }

        #endregion
    }
}

/*
 * Writes a settings file of four plugin entries to a temporary path, loads and initialises them
 * through PluginHelper, then checks which of them each state filter returns. Three entries use the
 * nested ProbePlugin type and differ only in being enabled and in whether their initialisation
 * throws. The fourth names a type that does not exist. LoadPlugins must run before
 * InitializePlugins, and both must run before any query.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zennenex.Plugin.Common;
using Zennenex.Product.Plugin;

namespace Zennenex.Tests
{
    /// <summary>
    /// Plugins are loaded as the settings name them and filtered by their state. In the machine's
    /// collection, so that its initialising never runs beside the start's.
    /// </summary>
    [Collection("machine")]
    public class PluginTests
    {
        /// <summary>
        /// Stands in for a device plugin, so the test can see how each entry's fields reach it and
        /// whether its initialisation finished.
        /// </summary>
        public class ProbePlugin : IPlugin
        {
            public string Name { get; set; }
            public bool Enable { get; set; }
            public bool Initialized { get; private set; }
            public bool Fails { get; set; }

            public void Initialize()
            {
                // An entry whose settings set Fails models a device that is not found. The test
                // expects such a plugin to stay loaded and enabled but never to count as Running
                // or ValidWork.
                if (Fails)
                {
                    throw new InvalidOperationException("device not found");
                }
                Initialized = true;
            }
        }

        [Fact]
        public void QueriesFilterPluginsByTheirState()
        {
            var file = Path.GetTempFileName();
            var type = typeof(ProbePlugin).FullName;
            // The entries go into one JSON array. ProbeMissing names Zennenex.Tests.NoSuchType,
            // which resolves to no type.
            File.WriteAllText(file, "[" +
                Entry("ProbeOk", type, true, false) + "," +
                Entry("ProbeOff", type, false, false) + "," +
                Entry("ProbeBroken", type, true, true) + "," +
                Entry("ProbeMissing", "Zennenex.Tests.NoSuchType", true, false) + "]");
            // Four entries give three plugins, because the entry with the unknown type is not
            // loaded.
            Assert.Equal(3, PluginHelper.LoadPlugins(file));
            PluginHelper.InitializePlugins();

            // A null state means an unfiltered query. Sorting the names makes the expected arrays
            // independent of load order.
            string[] Names(FilterAddonState? state) =>
                (state == null ? PluginHelper.QueryPlugins<ProbePlugin>() : PluginHelper.QueryPlugins<ProbePlugin>(state.Value))
                    .Select(p => p.Name).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "ProbeBroken", "ProbeOff", "ProbeOk" }, Names(null));
            // ProbeBroken is enabled even though its Initialize threw. ProbeOff, with enable
            // false, drops out.
            Assert.Equal(new[] { "ProbeBroken", "ProbeOk" }, Names(FilterAddonState.AddonState_Enabled));
            Assert.Equal(new[] { "ProbeOk" }, Names(FilterAddonState.Running));
            Assert.Equal(new[] { "ProbeOk" }, Names(FilterAddonState.ValidWork));
            // For a single named plugin, a state it does not meet gives null rather than the
            // plugin.
            Assert.Null(PluginHelper.QueryPlugin<ProbePlugin>("ProbeOff", FilterAddonState.Running));
            Assert.Equal("ProbeOff", PluginHelper.QueryPlugin<ProbePlugin>("ProbeOff", FilterAddonState.Loaded).Name);
        }

        private static string Entry(string name, string type, bool enable, bool fails)
        {
            // Doubled braces are literal braces for string.Format. The booleans are written as the
            // JSON literals true and false, and the assembly is the test assembly, which holds
            // ProbePlugin.
            return string.Format("{{\"name\":\"{0}\",\"type\":\"{1}\",\"assembly\":\"Zennenex.Tests.dll\",\"enable\":{2},\"settings\":{{\"Fails\":{3}}}}}",
                name, type, enable ? "true" : "false", fails ? "true" : "false");
        }
    }
}

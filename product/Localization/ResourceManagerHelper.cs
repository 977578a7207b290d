/*
 * Keeps a process-wide list of text tables loaded from embedded XML resources and answers key
 * lookups from them. Register parses one resource into an XmlResourceManager and records its
 * assembly as scanned. GetString searches the tables in registration order and, on a miss, scans
 * loaded assemblies not yet seen for "*.lang.xml" resources before searching once more. Both
 * public methods lock the table list; the scan calls Register while GetString holds that lock,
 * which works because C# locks are re-entrant on the same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Zennenex.Localization
{
    /// <summary>
    /// Localised texts from XML resources embedded in assemblies:
    /// &lt;lang&gt;&lt;string key="..."&gt;text&lt;/string&gt;&lt;/lang&gt;. A key found nowhere reads as itself.
    /// </summary>
    public static class ResourceManagerHelper
    {
        /// <summary>
        /// Searched in order, so the first registered table that has a key wins over later ones.
        /// </summary>
        private static readonly List<IResourceManager> _managers = new List<IResourceManager>();
        /// <summary>
        /// Assemblies already registered or scanned; HashSet.Add returning false is what makes a
        /// later scan skip them.
        /// </summary>
        private static readonly HashSet<Assembly> _scanned = new HashSet<Assembly>();

        /// <summary>Loads the named embedded resource of the assembly; registering it again returns the first table.</summary>
        public static IResourceManager Register(string resourceName, Assembly assembly)
        {
            lock (_managers)
            {
                // Matching is by resource name only, so the same name from another assembly
                // returns the earlier table without loading anything.
                var existing = _managers.FirstOrDefault(m => m.Name == resourceName);
                if (existing != null) return existing;
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        throw new FileNotFoundException("resource not found in " + assembly.GetName().Name, resourceName);
                    var manager = new XmlResourceManager(resourceName, XDocument.Load(stream));
                    _managers.Add(manager);
                    // Marking the assembly means a later scan skips all of its other resources as
                    // well.
                    _scanned.Add(assembly);
                    return manager;
                }
            }
        }

        public static string GetString(string key)
        {
            lock (_managers)
            {
                var text = Find(key);
                // Retries only when the scan registered at least one new table.
                if (text == null && ScanLoadedAssemblies())
                    text = Find(key);
                // A key with no text anywhere comes back unchanged, e.g. GetString("Speed")
                // returns "Speed".
                return text ?? key;
            }
        }

        private static string Find(string key) => _managers.Select(m => m.GetString(key)).FirstOrDefault(t => t != null);

        /// <summary>
        /// Registers the "*.lang.xml" resources of assemblies not yet looked at, so texts read
        /// before their owner registered (display-name attributes) are still found.
        /// </summary>
        private static bool ScanLoadedAssemblies()
        {
            var added = false;
            // The _scanned.Add in the filter records each non-dynamic assembly, even one with no
            // matching resource.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && _scanned.Add(a)))
            {
                string[] names;
                try
                {
                    names = assembly.GetManifestResourceNames();
                }
                catch (NotSupportedException)
                {
                    // Such assemblies stay recorded in _scanned, so they are not tried again.
                    continue;
                }
                foreach (var name in names.Where(n => n.EndsWith(".lang.xml", StringComparison.OrdinalIgnoreCase)))
                {
                    Register(name, assembly);
                    added = true;
                }
            }
            return added;
        }

        private sealed class XmlResourceManager : IResourceManager
        {
            private readonly Dictionary<string, string> _texts;

            public XmlResourceManager(string name, XDocument document)
            {
                Name = name;
                // Duplicate keys keep the last element's text; an element without a key attribute
                // yields a null key, which ToDictionary rejects by throwing.
                _texts = document.Root.Elements("string")
                    .GroupBy(e => (string)e.Attribute("key"))
                    .ToDictionary(g => g.Key, g => g.Last().Value);
            }

            public string Name { get; }

            public string GetString(string key) => _texts.TryGetValue(key, out var text) ? text : null;
        }
    }
}

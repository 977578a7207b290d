using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Zennenex.Kernal.Utity;

namespace Zennenex.Product.Configuration
{
    /// <summary>
    /// Reads and writes the JSON settings files in the configs folder. Enums are written by name;
    /// "$type" entries name the concrete class where a file holds interfaces.
    /// </summary>
    internal static class SettingsFile
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        internal static string GetPath(string fileName)
        {
            return Path.Combine(FileSystem.ConfigsPath, fileName);
        }

        internal static T Load<T>(string fileName)
        {
            var path = GetPath(fileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("settings file not found: " + path, path);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings);
        }
    }
}

namespace Zennenex.Plugin.Common
{
    /// <summary>
    /// What every plugin named in configs/plugins.json implements. PluginHelper creates the
    /// instance, sets Name and Enable from the file, then calls Initialize on the enabled ones.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>Plugin name from plugins.json; src looks plugins up by it (camera names ...).</summary>
        string Name { get; set; }

        /// <summary>Enabled flag from plugins.json (system settings switch a device on or off).</summary>
        bool Enable { get; set; }

        /// <summary>True once Initialize has brought the device up.</summary>
        bool Initialized { get; }

        /// <summary>Connects and prepares the device. Throws when the device cannot be used.</summary>
        void Initialize();
    }
}

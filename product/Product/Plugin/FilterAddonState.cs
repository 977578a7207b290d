using System;

namespace Zennenex.Product.Plugin
{
    /// <summary>
    /// Plugin states that PluginHelper queries filter on. A plugin matches when it has every
    /// flag of the filter. States: every plugin read from plugins.json is Loaded; Enabled when
    /// its "enable" is true; Initialized and Running once its Initialize succeeded (only enabled
    /// plugins are initialised; one whose Initialize throws stays Loaded|Enabled).
    /// </summary>
    [Flags]
    public enum FilterAddonState
    {
        /// <summary>Created from plugins.json, enabled or not.</summary>
        Loaded = 1,
        /// <summary>Enabled in plugins.json.</summary>
        Enabled = 2,
        /// <summary>Initialize completed.</summary>
        Initialized = 4,
        /// <summary>Initialized and working.</summary>
        Running = 8,

        /// <summary>Same as Enabled.</summary>
        AddonState_Enabled = Enabled,
        /// <summary>Same as Running.</summary>
        RunningState = Running,
        /// <summary>After initialisation: same as Initialized.</summary>
        After = Initialized,
        /// <summary>Usable for work: enabled and running.</summary>
        ValidWork = Enabled | Running
    }
}

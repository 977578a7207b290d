using System.ComponentModel;

namespace Zennenex.Plugin.Common.Plugins.Door
{
    /// <summary>
    /// Forced-exposure options; AlignmentConfiguration.ForcedExposure lists the chosen
    /// descriptions, comma separated.
    /// </summary>
    public enum EntityForceExp
    {
        /// <summary>Expose a region when 3 of its 4 marks matched.</summary>
        [Description("Exp3")]
        Exp3 = 3
    }
}

using System.ComponentModel;

namespace Zennenex.Kernal.Core
{
    /// <summary>Process-wide switches.</summary>
    public static class Global
    {
        /// <summary>Tolerance below which a configured limit counts as zero (disabled).</summary>
        public const double Epsilon = 1e-6;

        /// <summary>True only inside a forms designer, where services must not start devices.</summary>
        public static bool DesignMode => LicenseManager.UsageMode == LicenseUsageMode.Designtime;

        /// <summary>Rework mode: boards come back for another pass.</summary>
        public static bool ReWork { get; set; }
    }
}

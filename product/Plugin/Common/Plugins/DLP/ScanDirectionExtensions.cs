/*
 * Flips a scan direction: Forward gives Backward, and any other value, Backward included, gives
 * Forward.
 */
namespace Zennenex.Plugin.Common.Plugins.DLP
{
    public static class ScanDirectionExtensions
    {
        /// <summary>The opposite scan direction.</summary>
        public static ScanDirection Reverse(this ScanDirection direction)
        {
            return direction == ScanDirection.Forward ? ScanDirection.Backward : ScanDirection.Forward;
        }
    }
}

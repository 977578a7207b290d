namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>
    /// Trigger board that computes the pulse positions itself from ideal positions (no
    /// ideal-to-real conversion by the caller).
    /// </summary>
    public interface IpluginSyncTrigger : IPlugin
    {
        void SetTrigger(IAxis axis, double pulseOnTimeMs, double pulseTotalTimeMs, double start, double end, double distance, bool single);
    }
}

namespace Zennenex.Plugin.Common.Plugins.Electrolic.Relay
{
    /// <summary>Relay board that also watches its sensor inputs.</summary>
    public interface IRelayController : IPlugin
    {
        /// <summary>True when every sensor input is in order; otherwise message says which is not.</summary>
        bool JudgeSensor(ref string message);
    }
}

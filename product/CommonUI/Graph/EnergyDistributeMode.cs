using System.ComponentModel;

namespace Zennenex.CommonUI.Graph
{
    /// <summary>How laser power beyond a channel's maximum is distributed.</summary>
    public enum EnergyDistributeMode
    {
        [Description("强制")]
        Force = 0,
        [Description("按比例")]
        Ratio = 1
    }
}

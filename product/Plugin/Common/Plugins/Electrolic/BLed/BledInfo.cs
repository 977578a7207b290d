namespace Zennenex.Plugin.Common.Plugins.Electrolic.BLed
{
    /// <summary>A marking LED (BLED) that burns marks on the board.</summary>
    public class BledInfo
    {
        public string Name { get; set; }
    }
}

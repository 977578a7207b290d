using System.ComponentModel;

namespace Zennenex.ProduceInfo.ProduceCapacity
{
    /// <summary>
    /// Work shift; the night shift starts 12 hours after the configured shift time.
    /// </summary>
    public enum Duty
    {
        [Description("白班")] Day,
        [Description("夜班")] Night
    }
}

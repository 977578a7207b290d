namespace Zennenex.Kernal._3D
{
    /// <summary>Health of a motion axis.</summary>
    public enum AxisStatus
    {
        Normal = 0,
        Alarm = 1
    }
}

namespace Zennenex.Kernal._3D
{
    /// <summary>State of a table's online calibration.</summary>
    public enum CalibStatus
    {
        None = 0,
        Calibing = 1,
        Warning = 2,
        Failed = 3
    }
}

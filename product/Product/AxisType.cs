namespace Zennenex.Product
{
    /// <summary>Axis of a coordinate system.</summary>
    public enum AxisType
    {
        X = 0,
        Y = 1,
        Z = 2
    }
}

namespace Zennenex.Kernal.Mark
{
    /// <summary>Shape of an alignment mark.</summary>
    public enum MarkType
    {
        Circle = 0,
        MultiCircle = 1
    }
}

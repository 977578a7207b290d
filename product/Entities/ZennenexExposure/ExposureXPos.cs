namespace Zennenex.Entities.ZennenexExposure
{
    /// <summary>Where the exposure X axis sits relative to the alignment stage.</summary>
    public enum ExposureXPos
    {
        Movable = 0,
        Seprate,
        OutFrame,
        Left
    }
}

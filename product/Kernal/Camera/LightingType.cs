namespace Zennenex.Kernal.Camera
{
    /// <summary>Which camera light is on for a picture.</summary>
    public enum LightingType
    {
        CoaxialLightOn = 0,
        RingLightOn = 1
    }
}

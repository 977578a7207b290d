namespace Zennenex.Database
{
    /// <summary>
    /// Rotation and mirroring of a layer's graphics (stored in EntityGeoms.RotateType). The
    /// Rotate*/MirrorAndRotate* names are the designer's names for the same values.
    /// </summary>
    public enum RotateFlipType
    {
        RotateNoneFlipNone = 0,
        Rotate90FlipNone = 1,
        Rotate90 = 1,
        Rotate180FlipNone = 2,
        Rotate180 = 2,
        Rotate270FlipNone = 3,
        Rotate270 = 3,
        RotateNoneFlipX = 4,
        Rotate90FlipX = 5,
        MirrorAndRotate90 = 5,
        Rotate180FlipX = 6,
        MirrorAndRotate180 = 6,
        Rotate270FlipX = 7,
        MirrorAndRotate270 = 7
    }
}

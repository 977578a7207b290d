namespace Zennenex.Services.TypeExtension.TwoDim
{
    /// <summary>
    /// Two-dimensional recipe design helpers that AlignmentService.Fly.cs imports with using
    /// static; it takes none of them.
    /// </summary>
    public static class RecipeDesign
    {
    }
}

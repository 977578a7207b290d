namespace Zennenex.Entities.ZennenexJob.ProductMap
{
    /// <summary>
    /// Constants of the product map (board layout) that files import with using static; src takes
    /// none of them.
    /// </summary>
    public static class Constant
    {
    }
}

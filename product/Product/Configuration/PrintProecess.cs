namespace Zennenex.Product.Configuration
{
    /// <summary>Stage of the print process of a table.</summary>
    public enum PrintProecess
    {
        Finished = 0,
        PrepareLoad,
        Load,
        Action,
        Alignment,
        FlowProcess_2D,
        Print,
        Print_Done,
        Failed,
        Cancel,
        BT,
        BF,
        OnlyLDING,
        ALTX
    }
}

namespace Zennenex.Product
{
    /// <summary>
    /// Kind of table. The value is also the trigger zone id of the table's exposure coordinate.
    /// </summary>
    public enum TableType
    {
        LoadSide = 0,
        上料台 = 0,
        UnloadSide = 1,
        Table = 2
    }
}

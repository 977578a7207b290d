namespace Zennenex.Database
{
    /// <summary>
    /// A row of a JSON table, identified by ID.
    /// </summary>
    public interface IDbEntity
    {
        int ID { get; set; }
    }
}

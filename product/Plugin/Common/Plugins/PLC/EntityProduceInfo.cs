namespace Zennenex.Plugin.Common.Plugins.PLC
{
    /// <summary>A production record (one board) in the exposure database.</summary>
    public class EntityProduceInfo
    {
        /// <summary>Record id, given by the database on insert.</summary>
        public int ID { get; set; }

        public string JobName { get; set; }

        public string RecordInfo { get; set; }
    }
}

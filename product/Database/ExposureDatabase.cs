using System.Collections.Generic;
using System.Linq;
using Zennenex.Plugin.Common.Plugins.PLC;

namespace Zennenex.Database
{
    /// <summary>
    /// Production records of exposed boards (configs/produceinfo.json); the ID a record gets is
    /// the board's serial number.
    /// </summary>
    public class ExposureDatabase
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public ExposureDatabase(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Appends the record with the next ID and returns the number of rows written.
        /// </summary>
        public int Insert(EntityProduceInfo info)
        {
            lock (_lock)
            {
                var records = JsonStore.Read<List<EntityProduceInfo>>(_path);
                info.ID = records.Count == 0 ? 1 : records.Max(r => r.ID) + 1;
                records.Add(info);
                JsonStore.Write(_path, records);
                return 1;
            }
        }

        /// <summary>
        /// Stores the record in the row with its ID, or appends it with the next ID when no row
        /// has that ID; returns the ID.
        /// </summary>
        public int Save(EntityProduceInfo info)
        {
            lock (_lock)
            {
                var records = JsonStore.Read<List<EntityProduceInfo>>(_path);
                var index = records.FindIndex(r => r.ID == info.ID);
                if (info.ID <= 0 || index < 0)
                {
                    info.ID = records.Count == 0 ? 1 : records.Max(r => r.ID) + 1;
                    records.Add(info);
                }
                else
                {
                    records[index] = info;
                }
                JsonStore.Write(_path, records);
                return info.ID;
            }
        }
    }
}

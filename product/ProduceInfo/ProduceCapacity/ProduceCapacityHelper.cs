using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zennenex.Database;
using Zennenex.Kernal.Utity;

namespace Zennenex.ProduceInfo.ProduceCapacity
{
    /// <summary>
    /// Production capacity records, kept in configs/producecapacity.json.
    /// </summary>
    public static class ProduceCapacityHelper
    {
        private static readonly object Lock = new object();

        private static string FilePath => Path.Combine(FileSystem.ConfigsPath, "producecapacity.json");

        /// <summary>
        /// Records matching the filter (all when null).
        /// </summary>
        public static List<T> GetRecords<T>(Func<T, bool> where) where T : ProduceCapacity
        {
            lock (Lock)
            {
                return JsonStore.Read<List<T>>(FilePath).Where(r => where == null || where(r)).ToList();
            }
        }

        /// <summary>
        /// Inserts the record or replaces the stored one with the same Id.
        /// </summary>
        public static void Save(ProduceCapacity record)
        {
            lock (Lock)
            {
                var records = JsonStore.Read<List<ProduceCapacity>>(FilePath);
                records.RemoveAll(r => r.Id == record.Id);
                records.Add(record);
                JsonStore.Write(FilePath, records);
            }
        }
    }
}

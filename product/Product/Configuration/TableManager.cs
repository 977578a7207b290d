/*
 * Loads tables.json through SettingsFile on first access to Instance and keeps the tables as one
 * shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennenex.Product.Configuration
{
    /// <summary>All tables of the machine, read from configs/tables.json on first use.</summary>
    public class TableManager
    {
        /// <summary>
        /// Default Lazy runs the loader once even when threads race, and caches a failure.
        /// </summary>
        private static readonly Lazy<TableManager> _instance = new Lazy<TableManager>(() => new TableManager(SettingsFile.Load<List<TableConfiguration>>("tables.json")));

        public static TableManager Instance => _instance.Value;

        private TableManager(List<TableConfiguration> tables)
        {
            this.Tables = tables.Cast<ITableConfiguration>().ToList();
        }

        public List<ITableConfiguration> Tables { get; }
    }
}

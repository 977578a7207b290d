using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Entities.ZennenexJob;
using Zennenex.JobDesigner.ViewModel;

namespace Zennenex.Database
{
    /// <summary>
    /// The job database: tables of jobs, layers, graphics, marks, divide lines and auxiliary texts
    /// kept in one JSON file (configs/jobs.json). Queries return copies; Update writes a row back.
    /// </summary>
    public class JobDatabase
    {
        public class Tables
        {
            public List<EntityJob> Jobs { get; set; } = new List<EntityJob>();
            public List<EntityLayer> Layers { get; set; } = new List<EntityLayer>();
            public List<EntityGeoms> Geoms { get; set; } = new List<EntityGeoms>();
            public List<EntityMarkInfo> Marks { get; set; } = new List<EntityMarkInfo>();
            public List<EntityDivideLine> Lines { get; set; } = new List<EntityDivideLine>();
            public List<EntityAuxiliaryText> AuxiliaryTexts { get; set; } = new List<EntityAuxiliaryText>();
        }

        private readonly string _path;
        private readonly object _lock = new object();
        private Tables _tables;

        public JobDatabase(string path)
        {
            _path = path;
            Reload();
        }

        /// <summary>
        /// Reads the file again, dropping nothing that was saved.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                _tables = JsonStore.Read<Tables>(_path);
            }
        }

        public List<T> Query<T>(Func<T, bool> where) where T : class, IDbEntity
        {
            lock (_lock)
            {
                return TableOf<T>().Where(where).Select(r => JsonStore.Clone(r)).ToList();
            }
        }

        /// <summary>
        /// Stores the row with the entity's ID (a new ID and row when none matches) and saves the
        /// file.
        /// </summary>
        public T Update<T>(T entity) where T : class, IDbEntity
        {
            lock (_lock)
            {
                var table = TableOf<T>();
                var index = table.FindIndex(r => r.ID == entity.ID);
                if (index < 0 || entity.ID == 0)
                {
                    entity.ID = table.Count == 0 ? 1 : table.Max(r => r.ID) + 1;
                    table.Add(JsonStore.Clone(entity));
                }
                else
                {
                    table[index] = JsonStore.Clone(entity);
                }
                JsonStore.Write(_path, _tables);
                return entity;
            }
        }

        private List<T> TableOf<T>()
        {
            IList table;
            if (typeof(T) == typeof(EntityJob)) table = _tables.Jobs;
            else if (typeof(T) == typeof(EntityLayer)) table = _tables.Layers;
            else if (typeof(T) == typeof(EntityGeoms)) table = _tables.Geoms;
            else if (typeof(T) == typeof(EntityMarkInfo)) table = _tables.Marks;
            else if (typeof(T) == typeof(EntityDivideLine)) table = _tables.Lines;
            else if (typeof(T) == typeof(EntityAuxiliaryText)) table = _tables.AuxiliaryTexts;
            else throw new ArgumentException($"No job table holds {typeof(T).Name}");
            return (List<T>)table;
        }
    }
}

/*
 * Copies a job found by name into a new job, then copies each layer that keepLayer lets through,
 * along with that layer's geoms, mark infos and divide lines. Each copy has its ID set to 0 and is
 * pointed at its new parent's ID. Parents are written before their children, so the job's and each
 * layer's ID can be read after Update. Load then selects a job by name in the print job list.
 */
using System;
using System.Linq;
using Zennenex.Database;
using Zennenex.Entities.ZennenexJob;
using Zennenex.JobDesigner.ViewModel;
using Zennenex.Services.Job;

namespace Zennenex.Tests
{
    /// <summary>Jobs made for a test: a shipped job copied under a new name and changed.</summary>
    internal static class TestJobs
    {
        public static EntityJob Copy(string from, string name, Action<EntityJob> editJob = null,
            Func<EntityLayer, bool> keepLayer = null, Action<EntityGeoms> editGeoms = null)
        {
            var db = DBHelper.JobSystem;
            var source = db.Query<EntityJob>(j => j.Name == from).Single();
            var job = db.Query<EntityJob>(j => j.ID == source.ID).Single();
            job.ID = 0;
            job.Name = name;
            editJob?.Invoke(job);
            db.Update(job);
            foreach (var layer in source.GetLayers(keepLayer, false))
            {
                // Children are found by the layer's old ID, which is kept here because the next
                // line resets it.
                var oldId = layer.ID;
                layer.ID = 0;
                layer.JobId = job.ID;
                db.Update(layer);
                foreach (var geoms in db.Query<EntityGeoms>(g => g.LayerId == oldId))
                {
                    geoms.ID = 0;
                    geoms.LayerId = layer.ID;
                    editGeoms?.Invoke(geoms);
                    db.Update(geoms);
                }
                foreach (var mark in db.Query<EntityMarkInfo>(m => m.LayerId == oldId))
                {
                    mark.ID = 0;
                    mark.JobId = job.ID;
                    mark.LayerId = layer.ID;
                    db.Update(mark);
                }
                foreach (var line in db.Query<EntityDivideLine>(l => l.LayerId == oldId))
                {
                    line.ID = 0;
                    line.JobId = job.ID;
                    line.LayerId = layer.ID;
                    db.Update(line);
                }
            }
            // The refresh comes after every row is written, so the job list that Load searches
            // includes the copy.
            JobProviderService.Instance.RefreshDb();
            return job;
        }

        /// <summary>Loads the job through the job list, as the main window's button does.</summary>
        public static void Load(string name)
        {
            var list = JobProviderService.Instance.viewModelReadToPrint;
            // Single throws if no job, or more than one job, has this name.
            list.SetCurrentPrintJob(list.Jobs.Single(j => j.Name == name));
        }
    }
}

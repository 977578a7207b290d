/*
 * Creates the job and exposure databases on first access, one instance of each per process, with
 * their files in the configs folder.
 */
using System.IO;
using Zennenex.Kernal.Utity;

namespace Zennenex.Database
{
    /// <summary>
    /// Entry to the product's data stores, JSON files in the configs folder.
    /// </summary>
    public static class DBHelper
    {
        private static JobDatabase _jobSystem;
        private static ExposureDatabase _exposureSystem;
        /// <summary>
        /// One lock guards both fields, so two threads cannot each create a database over the same
        /// file.
        /// </summary>
        private static readonly object Lock = new object();

        public static JobDatabase JobSystem
        {
            get
            {
                lock (Lock)
                {
                    // JobDatabase's constructor reads jobs.json, so the first caller pays that
                    // read while holding the lock.
                    return _jobSystem ?? (_jobSystem = new JobDatabase(Path.Combine(FileSystem.ConfigsPath, "jobs.json")));
                }
            }
        }

        public static ExposureDatabase ExposureSystem
        {
            get
            {
                lock (Lock)
                {
                    return _exposureSystem ?? (_exposureSystem = new ExposureDatabase(Path.Combine(FileSystem.ConfigsPath, "produceinfo.json")));
                }
            }
        }
    }
}

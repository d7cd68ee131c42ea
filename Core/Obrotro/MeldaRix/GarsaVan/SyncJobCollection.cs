using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using LitJson;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncJobCollection : ISyncJobCollection
    {
        private readonly SmallPathCollection<SyncJob> jobs;

        // the parent folder containing all sync roots, always as an absolute path
        private readonly string syncRootPath;

        /// <summary>
        /// Creates an empty collection of sync jobs below the given root.
        /// </summary>
        /// <param name="syncRootPath">the parent folder containing all sync roots, always as an absolute path</param>
        public SyncJobCollection(string syncRootPath)
        {
            // An empty root would make every job path count as a child, so both null and empty are
            // rejected.
            if (string.IsNullOrEmpty(syncRootPath))
                throw new ArgumentNullException("syncRootPath");

            // normalize the user-defined sync roots path
            this.syncRootPath = NormalizeAbsolutePath(syncRootPath);

            // intialize the collection of SyncJobs
            this.jobs = new SmallPathCollection<SyncJob>(job => job.LocalFolderPath);
        }

        string NormalizeAbsolutePath(string absPath)
        {
            // Paths are normalized to Unicode composed form and any trailing separator is removed,
            // so "/a/MeldaRix/" and "/a/MeldaRix" compare as equal.
            return SFSUtils.NormalizeStringToComposed(absPath).TrimEnd(Path.DirectorySeparatorChar);
        }

        bool TryMakeRelativePath(string absPath, out string relPath)
        {
            // util to quickly translate an SyncJob absolute path like "/Users/xxx/MeldaRix/TestJob/a"
            // to a shorter relative path like "TestJob/a"

            // normalize the user-defined sync roots path
            absPath = NormalizeAbsolutePath(absPath);

            // the absolute path must include the SyncJob root folder
            if (!PathUtil.IsChildPath(this.syncRootPath, absPath, StringComparison.OrdinalIgnoreCase))
            {
                relPath = null;
                return false;
            }

            // make a relative path
            relPath = absPath.Substring(this.syncRootPath.Length);
            return true;
        }

        public void Add(SyncJob jobToAdd)
        {
            string relativePathToAdd;
            // Jobs outside the sync root are refused before any overlap check.
            if (!this.TryMakeRelativePath(jobToAdd.LocalFolderPath, out relativePathToAdd))
                throw new Exception(string.Format("Job path '{0}' not within sync root '{1}'",
                    jobToAdd.LocalFolderPath, syncRootPath));

            // check for overlaps with existing jobs
            foreach (var job in this.jobs)
            {
                string relJobPath;
                // Every stored path was checked on Add, so a failure here means the root or a job
                // path changed afterwards.
                if (!this.TryMakeRelativePath(job.LocalFolderPath, out relJobPath))
                {
                    throw new Exception(string.Format("Existing job path invalid '{0}'", job.LocalFolderPath));
                }

                // the new job is contained in an old job, or vice-versa: argument exception
                if (PathUtil.IsChildPath(relJobPath, relativePathToAdd, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(string.Format("Job path '{0}' would be child of existing job '{1}'",
                        jobToAdd.LocalFolderPath, job.LocalFolderPath));
                if (PathUtil.IsChildPath(relativePathToAdd, relJobPath, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(string.Format("Job path '{0}' would be parent of existing job '{1}'",
                        jobToAdd.LocalFolderPath, job.LocalFolderPath));

                // the job has already been added
                if (string.Equals(relativePathToAdd, relJobPath, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(string.Format("Job path '{0}' already in collection",
                        jobToAdd.LocalFolderPath));
            }

            // the new job can be added without path conflicts
            this.jobs.Add(relativePathToAdd, jobToAdd);
        }

        public bool TryGetByPath(string absPath, out SyncJob job)
        {
            string relPath;
            if (!this.TryMakeRelativePath(absPath, out relPath))
            {
                job = default(SyncJob);
                return false;
            }

            // search for an equal path or a parent path in the collection
            string relKey;
            // A path inside a job folder resolves to that job, because the lookup also matches on
            // a parent path.
            return this.jobs.TryGetValueByEqualOrChildPath(relPath, out relKey, out job);
        }

        /// <summary>
        /// Always true; the uninitialized collection returns false here.
        /// </summary>
        public bool Initialized => true;

        public IEnumerator<SyncJob> GetEnumerator()
        {
            return this.jobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public int Count => this.jobs.Count;

        public bool IsReadOnly => false;

        public void Clear()
        {
            this.jobs.Clear();
        }

        public bool Contains(SyncJob item)
        {
            return this.jobs.Contains(item);
        }

        public bool Remove(SyncJob item)
        {
            return this.jobs.Remove(item);
        }

        public void CopyTo(SyncJob[] array, int arrayIndex)
        {
            this.jobs.CopyTo(array, arrayIndex);
        }
    }
}

/*
 * Rewrites the local folder path of each sync job whose path lies under its root's old folder. It
 * replaces that old prefix with the root's new folder and stores the job back into the sync
 * configuration under its id. Jobs whose root type has no entry in the root list, or whose path is
 * outside the old folder, are left unchanged. An error on one job is logged and the loop moves on;
 * an error opening the configuration ends the pass. Migrate always returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaRa.API;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal class MigratorSyncConfig : Migrator
    {
        private List<JobRootToMigrate> _jobRoots;
        private List<SyncJob> _jobsFromSyncConfig;

        internal MigratorSyncConfig(List<JobRootToMigrate> jobRoots, List<SyncJob> jobsFromSyncConfig)
        {
            _jobRoots = jobRoots;
            _jobsFromSyncConfig = jobsFromSyncConfig;
        }

        public bool Migrate()
        {
            RenameJobsInSyncConfig();
            return true;
        }

        private void RenameJobsInSyncConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                SyncConfig syncConfigDB = new SyncConfig(null);

                foreach (SyncJob job in _jobsFromSyncConfig)
                {
                    MigrateSyncJob(job, syncConfigDB);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            finally
            {
                trace.Exit();
            }
        }

        private bool MigrateSyncJob(SyncJob job, SyncConfig syncConfigDB)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            string oldLocalFolderPath = null;
            string newLocalFolderPath = null;
            try
            {
                JobRootToMigrate jobRoot = GetJobRoot(job.RootFolderType);
                if (jobRoot == null)
                {
                    return true;
                }
                
                oldLocalFolderPath = job.LocalFolderPath;
                // A separator is appended when the job path is longer than the old root, so a
                // sibling like "C:\Old2\x" does not match root "C:\Old". A path of equal or
                // shorter length is compared to the bare root, so only the root folder itself (in
                // any case) matches.
                string oldPathSearchPattern = oldLocalFolderPath.Length <= jobRoot.LocalFolderPathOld.Length
                    ? jobRoot.LocalFolderPathOld
                    : jobRoot.LocalFolderPathOld + Path.DirectorySeparatorChar;

                if (oldLocalFolderPath.StartsWith(oldPathSearchPattern, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, old root "C:\Old", new root "D:\New" and job "C:\Old\Docs":
                    // Substring gives "\Docs", so the new path is "D:\New\Docs".
                    newLocalFolderPath = jobRoot.LocalFolderPathNew +
                                         oldLocalFolderPath.Substring(jobRoot.LocalFolderPathOld.Length);
                    SyncJob changedJob = job;
                    changedJob.LocalFolderPath = newLocalFolderPath;
                    syncConfigDB[job.Id] = changedJob;
                }

                return true;
            }
            catch (Exception e)
            {
                trace.Error("Failed to update path for job {0} in sync config to {1}: ", oldLocalFolderPath, newLocalFolderPath);
                trace.Except(e);
                return false;
            }
        }

        private JobRootToMigrate GetJobRoot(RootFolderType type)
        {
            // SingleOrDefault returns null when no root has this type and throws when more than
            // one does. That throw is caught per job by MigrateSyncJob.
            return _jobRoots.SingleOrDefault((jr) => jr.RootType == type);
        }
    }
}

/*
 * Builds, for one job root (Personal, Shared or Favorites), the old and new local folder paths a
 * migration needs, and then stores the new path in the folder settings. GetJobRoot reads the
 * current local path, the old local name and the new remote name that MigrationChecker recorded,
 * checks that they still agree, and derives the new path under the sync root.
 * SetInRegistryNewJobRootLocation writes that new path into the Folders setting for the same root
 * type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using JalvaRa.Diagnostics;
using JalvaRa.API;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal class JobRootToMigrate
    {
        /// <summary>
        /// Root whose folder is moved; it selects which Folders setting
        /// SetInRegistryNewJobRootLocation overwrites.
        /// </summary>
        internal RootFolderType RootType;
        /// <summary>
        /// Local folder path as read from the Folders settings when GetJobRoot ran.
        /// </summary>
        internal string LocalFolderPathOld;
        /// <summary>
        /// Sync root location joined with the new remote folder name.
        /// </summary>
        internal string LocalFolderPathNew;

        /// <summary>
        /// Private, so every instance comes from GetJobRoot after its consistency checks have
        /// passed.
        /// </summary>
        private JobRootToMigrate(RootFolderType type, string localFolderPathOld, string localFolderPathNew)
        {
            RootType = type;
            LocalFolderPathOld = localFolderPathOld;
            LocalFolderPathNew = localFolderPathNew;
        }

        /// <summary>
        /// Returns null when no new remote name was recorded for this root, so the root needs no
        /// move. Throws InvalidOperationException when the stored values disagree; nothing here
        /// catches it, so the exception reaches the caller.
        /// </summary>
        internal static JobRootToMigrate GetJobRoot(RootFolderType rootType, string syncRootLocation)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                var localFolderPath = MigrationHelper.GetLocalFolderPathFromRegistry(rootType);
                var localParentFolderPath = Path.GetDirectoryName(localFolderPath);
                var localFolderName = MigrationHelper.GetFileOrFolderName(localFolderPath);
                
                var remoteFolderName = MigrationHelper.GetNewRemoteFolderNameFromRegistry(rootType);
                var localFolderNameToMigrate = MigrationHelper.GetOldLocalFolderNameFromRegistry(rootType);

                if (String.IsNullOrEmpty(remoteFolderName))
                {
                    trace.Exit("Remote root folder name was not changed for jobRoot {0}, skipping it", rootType);
                    return null;
                }

                // The job root must sit directly inside the sync root, compared ignoring case,
                // because the new path is built by joining the sync root with the new name.
                if (!syncRootLocation.Equals(localParentFolderPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(String.Format(
                        "For {0} job root folder path in Registry '{1}' does not belong to SyncRootLocation in Registry ('{2}').",
                        rootType, localFolderPath, syncRootLocation));
                }

                if (String.IsNullOrEmpty(localFolderNameToMigrate))
                {
                    throw new InvalidOperationException(
                        String.Format("For {0} job root old local folder name is not written in Registry'{1}'.", rootType, localFolderNameToMigrate));
                }

                // The folder name recorded when the rename was detected must still match the
                // current local folder name, ignoring case.
                if (!localFolderNameToMigrate.Equals(localFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(String.Format(
                       "For {0} job root local folder name in Registry '{1}' changed since need for migration was identified ('{2}').",
                       rootType, localFolderName, localFolderNameToMigrate));
                }

                // Example: sync root C:\Sync, Personal path C:\Sync\Old, recorded old name Old and
                // remote name New give old path C:\Sync\Old and new path C:\Sync\New.
                var localFolderPathNew = Path.Combine(syncRootLocation, remoteFolderName);
                
                return new JobRootToMigrate(rootType, localFolderPath, localFolderPathNew);
            }
            finally
            {
                trace.Exit();
            }
        }

        internal bool SetInRegistryNewJobRootLocation()
        {
            
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                string old = this.LocalFolderPathOld;
                var  newLo= this.LocalFolderPathNew;
                trace.Log(String.Format(@"JobRootToMigrate '{0}' folder: renaming in Registry from '{1}', to '{2}'", this.RootType, old, newLo));
                // Only the setting changes; this method does not touch the folder on disk. A root
                // type outside these three cases writes nothing and still returns true.
                switch (this.RootType)
                {
                    case RootFolderType.Personal: SyncCommon.Settings.Settings.Folders.Personal = newLo;
                        break;
                    case RootFolderType.Shared: SyncCommon.Settings.Settings.Folders.Shared = newLo;
                        break;
                    case RootFolderType.Favorites: SyncCommon.Settings.Settings.Folders.Favorites = newLo;
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                // A failure while writing the setting is logged and reported as false rather than
                // thrown.
                trace.Except(e);
                return false;
            }
            finally{
                trace.Exit();
            }
        }

        
    }
}

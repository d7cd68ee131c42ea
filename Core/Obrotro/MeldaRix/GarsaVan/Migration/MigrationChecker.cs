/*
 * Detects whether the server-side names of the top-level Personal, Favorites and Shared folders
 * differ from the local folder names. When they do, it records both names in the migration
 * settings, sets Migration.Needed and publishes SyncNeedForMigrationIdentifiedEvent. There is one
 * entry point for regular accounts, which uses APIHelper, and one for SMB accounts, which uses
 * MeldaRixApi. Each entry runs under one static lock, fetches the remote top-level folders through
 * the matching GetRemoteTopFolders overload and passes them to
 * SetRegistryValuesForRemoteJobRootsIfDifferentFromLocal. A check proceeds only while the phase is
 * not NotNeeded and no Needed value exists yet.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Obrotro.MeldaRix.Services;
using SyncCommon.Settings;
using System.IO;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal class MigrationChecker
    {
        /// <summary>
        /// Guards singleton creation and both check entry points, so a regular check and an SMB
        /// check never run at the same time.
        /// </summary>
        private static readonly Object _migrationCheckerEntryPointsLock = new Object(); 
        /// <summary>
        /// Set once, from the publisher passed on the first GetInstance call.
        /// </summary>
        private ISyncEventPublisher _publisher;

        /// <summary>
        /// Folder ID requested in order to list the account's top-level folders.
        /// </summary>
        public const string TopFolderLevelId = "top";
        public const string FavoritesFolderId = "favorites";
        public const string SharedFolderId = "allshared";
        /// <summary>
        /// Remote IDs are lower-cased before they are compared. A Personal folder is recognised by
        /// this prefix, while Favorites and Shared need an exact ID match.
        /// </summary>
        public const string PersonalFolderIdStartsWith = "foh";

        private static MigrationChecker _instance = null;

        private MigrationChecker(ISyncEventPublisher publisher)
        {
            _publisher = publisher;
        }

        /// <summary>
        /// Double-checked lazy singleton. The first call creates the instance; later calls return
        /// it and ignore their publisher argument.
        /// </summary>
        public static MigrationChecker GetInstance(ISyncEventPublisher publisher)
        {
            if (_instance == null)
            {
                lock (_migrationCheckerEntryPointsLock)
                {
                    if (_instance == null)
                    {
                        _instance = new MigrationChecker(publisher);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Entry point for regular accounts. The lock is held across the check, the settings writes
        /// and the event, so concurrent checks cannot interleave their settings writes.
        /// </summary>
        internal void CheckNeedForMigrationRegularAccount(SyncJob job, DirectoryEntry4 meldaRixFolder, APIHelper apiHelper)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (_migrationCheckerEntryPointsLock)
            {
                if (this.IsMigrationNeededForRegularAccount(job, meldaRixFolder, apiHelper))
                {
                    trace.Log("Setting MigrationNeeded to true in Registry...");
                    SyncCommon.Settings.Settings.Migration.Needed = true;
                    RestartSyncForMigration();
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Only the job for the root home folder is checked. Remote top folders are fetched only
        /// when the last segment of the job's local path and the server folder's name are both
        /// non-empty and differ ignoring case, so a matching name costs no API call.
        /// </summary>
        private bool IsMigrationNeededForRegularAccount(SyncJob job, DirectoryEntry4 meldaRixFolder, APIHelper apiHelper)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool isMigrationNeeded = false;
            try
            {
                if (SyncCommon.Settings.Settings.Migration.Phase == MigrationPhase.NotNeeded)
                {
                    return false;
                }

                if (!this.MigrationIsExpected() || !job.IsRootHomeFolder)
                {
                    return false;
                }

                // A path that ends in a separator yields an empty name here, which skips the
                // remote fetch.
                string localName = Path.GetFileName(job.LocalFolderPath);

                if (!String.IsNullOrEmpty(localName) && !String.IsNullOrEmpty(meldaRixFolder.FileName)
                    && !localName.Equals(meldaRixFolder.FileName, StringComparison.OrdinalIgnoreCase)
                    && GetRemoteTopFolders(apiHelper, out DirectoryEntry4[] directories))
                {
                    // Builds one log line listing every returned folder's ID and name before the
                    // folders are compared.
                    System.Text.StringBuilder folders = new StringBuilder();
                    foreach (var item in directories)
                    {
                        folders.Append(String.Format(" Folder ID: {0}, name: {1}***",
                             item.ID,
                             item.FileName));
                    }
                    trace.Log("GetRemoteTopFolders returned: {0}", folders);
                    isMigrationNeeded = SetRegistryValuesForRemoteJobRootsIfDifferentFromLocal(directories);
                   
                }
                return isMigrationNeeded;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Entry point for SMB accounts, with the same locking, settings write and event as the
        /// regular-account entry.
        /// </summary>
        internal void CheckNeedForMigrationSmbAccount(MeldaRixApi api)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (_migrationCheckerEntryPointsLock)
            {
                if (this.IsMigrationNeededForSMBAccount(api))
                {
                    trace.Log("Setting for smb account MigrationNeeded to true in Registry...");
                    SyncCommon.Settings.Settings.Migration.Needed = true;
                    RestartSyncForMigration();
                }
            }
            trace.Exit();
        }

        private bool IsMigrationNeededForSMBAccount(MeldaRixApi api)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isMigrationNeeded = false;
            try
            {
                if (SyncCommon.Settings.Settings.Migration.Phase == MigrationPhase.NotNeeded)
                {
                    return false;
                }

                if (!this.IsSMBaccount() || !this.MigrationIsExpected())
                {
                    return false;
                }

                if (this.GetRemoteTopFolders(api, out DirectoryEntry4[] directories))
                {
                    isMigrationNeeded = SetRegistryValuesForRemoteJobRootsIfDifferentFromLocal(directories);
                }
                return isMigrationNeeded;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Counts as SMB when the Personal setting is empty or equals the root location, ignoring
        /// case.
        /// </summary>
        private bool IsSMBaccount()
        {
            var rootLocation = SyncCommon.Settings.Settings.Folders.RootLocation;
            var localPersonalRootLocation = MigrationHelper.GetLocalFolderPathFromRegistry(RootFolderType.Personal);
            return (String.IsNullOrEmpty(localPersonalRootLocation) || localPersonalRootLocation.Equals(rootLocation,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True only while the Needed setting does not exist yet, so a migration that is already
        /// flagged is not detected again.
        /// </summary>
        private bool MigrationIsExpected()
        {
            return !SyncCommon.Settings.Settings.Migration.DoesNeededExists;
        }

        /// <summary>
        /// Lists the top-level folders through APIHelper.Invoke and reads failure afterwards from
        /// apiHelper.Success rather than from an exception. Returns false, leaving the out value
        /// null, on API failure, a null or empty list, or any exception.
        /// </summary>
        private bool GetRemoteTopFolders(APIHelper apiHelper, out DirectoryEntry4[] topLevelFolders)
        {

            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            topLevelFolders = null;
            try
            {
                DirectoryEntry4[] dirs = null;
                apiHelper.Invoke(() =>
                {
                    trace.Log(FunctionTraceLevel.Medium,
                       "Getting directory for '{0}'",
                       TopFolderLevelId);
                     dirs = apiHelper.API.GetDirectory(TopFolderLevelId, false, true);
                }
                , true);

                if(!apiHelper.Success)
                {
                    trace.Error("API.GetItemInfo failed to return top level folders with code {0}. {1}",
                        apiHelper.ErrorCode,
                        apiHelper.ErrorMessage);
                    return false;
                }

                if (dirs == null || dirs.Length == 0)
                {
                    trace.Log("No folders found.");
                    trace.Exit();
                    return false;
                }

                topLevelFolders = dirs;
                return true;
            }
            catch (Exception e)
            {
                trace.Error("Exception thrown while getting remote top folder names: ");
                trace.Except(e);
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Same contract as the APIHelper overload, but uses a FolderGetChildren call limited to
        /// folders under the top ID. An error response or zero folders returns false.
        /// </summary>
        private bool GetRemoteTopFolders(MeldaRixApi api, out DirectoryEntry4[] topLevelFolders)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            topLevelFolders = null;
            try
            {
                var response = api.ExecuteCall(new FolderGetChildrenCall()
                {
                    FolderId = TopFolderLevelId,
                    FoldersOnly = true  
                });

                if (response.IsError)
                {
                    trace.Error("FolderGetChildren call for TopFolderLevelId failed with code {0}: {1}", response.Error.Code, response.Error.Message);
                    return false;
                }
                topLevelFolders = response.Value.ToArray();

                if (topLevelFolders.Length == 0)
                {
                    trace.Error("FolderGetChildren call for TopFolderLevelId returned 0 directories");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                trace.Error("Exception thrown while getting remote top folder names: ");
                trace.Except(e);
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns false without checking anything when the root location or the Personal setting
        /// is empty. For each recognised remote root whose name differs from its local folder name,
        /// both names go into the matching Migration settings and the result becomes true.
        /// Unrecognised IDs are ignored. Example: a remote Favorites folder named Starred and a
        /// local path ending in Favorites store Starred and Favorites and return true.
        /// </summary>
        private bool SetRegistryValuesForRemoteJobRootsIfDifferentFromLocal(DirectoryEntry4[] remoteTopLevelFolders)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (String.IsNullOrEmpty(SyncCommon.Settings.Settings.Folders.RootLocation) || String.IsNullOrEmpty(SyncCommon.Settings.Settings.Folders.Personal))
            {
                trace.Exit();
                return false;
            }
            var isMigrationNeeded = false;

            DirectoryEntry4 dir = null;
            String localName = null;

            try
            {
                // An empty array is only logged; the loop then does nothing, and false is
                // returned.
                if (remoteTopLevelFolders.Length == 0)
                {
                    trace.Error("No folders in array parameter");
                }
                foreach (DirectoryEntry4 folder in remoteTopLevelFolders)
                {
                    dir = folder;
                    if (folder.ID.ToLower().StartsWith(PersonalFolderIdStartsWith))
                    {
                        // Personal is compared only when its path is a different folder from the
                        // root location.
                        if (!SFSUtils.LocalPathsEqual(SyncCommon.Settings.Settings.Folders.RootLocation, SyncCommon.Settings.Settings.Folders.Personal))
                        {
                            localName = MigrationHelper.GetFileOrFolderName(MigrationHelper.GetLocalFolderPathFromRegistry(RootFolderType.Personal));
                            if (this.FolderNamesAreDifferent(folder.FileName, localName))
                            {
                                trace.Log("Migration needed: remote Personal folder name '{0}' differs from local '{1}'.", folder.FileName, localName);
                                isMigrationNeeded = true;
                                trace.Log("Setting MigrationRemotePersonalFolderName value in registry to {0}", folder.FileName);
                                SyncCommon.Settings.Settings.Migration.RemotePersonalFolderName = folder.FileName;
                                trace.Log("Setting MigrationLocalPersonalFolderName value in registry to {0}", localName);
                                SyncCommon.Settings.Settings.Migration.LocalPersonalFolderName = localName;
                            }
                        }
                    }
                    else if (folder.ID.ToLower().Equals(FavoritesFolderId))
                    {
                        localName = MigrationHelper.GetFileOrFolderName(MigrationHelper.GetLocalFolderPathFromRegistry(RootFolderType.Favorites));
                        if (this.FolderNamesAreDifferent(folder.FileName, localName))
                        {
                            trace.Log("Migration needed: remote Favorites folder name '{0}' differs from local '{1}'.", folder.FileName, localName);
                            isMigrationNeeded = true;
                            trace.Log("Setting MigrationRemoteFavoritesFolderName value in registry to {0}", folder.FileName);
                            SyncCommon.Settings.Settings.Migration.RemoteFavoritesFolderName = folder.FileName;
                            trace.Log("Setting MigrationLocalFavoritesFolderName value in registry to {0}", localName);
                            SyncCommon.Settings.Settings.Migration.LocalFavoritesFolderName = localName;
                        }
                    }
                    else if (folder.ID.ToLower().Equals(SharedFolderId))
                    {
                        localName = MigrationHelper.GetFileOrFolderName(MigrationHelper.GetLocalFolderPathFromRegistry(RootFolderType.Shared));
                        if (this.FolderNamesAreDifferent(folder.FileName, localName))
                        {
                            trace.Log("Migration needed: remote Shared folder name '{0}' differs from local '{1}'.", folder.FileName, localName);
                            isMigrationNeeded = true;
                            trace.Log("Setting MigrationRemoteSharedFolderName value in registry to {0}", folder.FileName);
                            SyncCommon.Settings.Settings.Migration.RemoteSharedFolderName = folder.FileName;
                            trace.Log("Setting MigrationLocalSharedFolderName value in registry to {0}", localName);
                            SyncCommon.Settings.Settings.Migration.LocalSharedFolderName = localName;
                        }
                    }
                }
                return isMigrationNeeded;
            }
            catch (Exception e)
            {
                // An exception returns false, but names already written for earlier folders in the
                // loop stay stored. dir and localName hold the last values assigned before the
                // throw.
                trace.Error("Thrown on checking folder:  ID {0}, remote name {1}, local name {2}",
                    dir == null ? null : dir.ID, 
                    dir == null ? null : dir.FileName, 
                    localName);
                trace.Except(e);
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// A missing name on either side never counts as a difference, so that root is not flagged.
        /// Otherwise the names differ only when they are unequal ignoring case; for example, Shared
        /// and shared match.
        /// </summary>
        private bool FolderNamesAreDifferent(String remoteFolderName, String localFolderName)
        {
            if (String.IsNullOrEmpty(remoteFolderName) || String.IsNullOrEmpty(localFolderName))
            {
                return false;
            }
            return !localFolderName.Equals(remoteFolderName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Publishes SyncNeedForMigrationIdentifiedEvent and does nothing else; acting on it is
        /// left to the event's handlers.
        /// </summary>
        private void RestartSyncForMigration()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                trace.Log("Notifying migration to new SF needed");
                _publisher.Publish(new SyncNeedForMigrationIdentifiedEvent());
            trace.Exit();
        }
    }
}

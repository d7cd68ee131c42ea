/*
 * Re-registers an account's saved sync jobs with the sync engine and restores folder permissions
 * after an unlink. The personal (home) job goes first when there is one, followed by every shared
 * job and then every favorite job. Each job is added through DirectAPI, and its local folder is
 * given full control. A failing job is logged and skipped without stopping the rest. After that,
 * the personal root gets full control and cloud storage registration, while the favorite root, the
 * shared root and the local directory get read-and-execute. All of the work runs on the thread
 * pool through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Obrotro.MeldaRixSync.Monitor.ConfigUI;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using SyncCommon;
using SyncCommon.SyncEngine;
using SyncEngineDirectAPI;
using SyncCommon.Settings;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using Obrotro.MeldaRix.Sync.Authentication;
using Obrotro.Sync.Service.Authentication;

namespace Obrotro.MeldaRixSync.Config.UI
{
    internal class AccountRelinker
    {
        /// <summary>
        /// Engine entry point supplied by the caller; this class uses it only to add sync jobs.
        /// </summary>
        private readonly DirectAPI _directApi;

        public AccountRelinker(DirectAPI directApi)
        {
            _directApi = directApi;
        }

        /// <summary>
        /// Expects accountSettings to be non-null with non-null SharedJobs and FavoriteJobs,
        /// because AddRange throws on a null collection. An exception thrown inside the Task.Run
        /// body surfaces to the caller through the await, not through the per-job catch.
        /// </summary>
        public async Task RelinkAccount(AccountSettings accountSettings, string homeFolderId, string localDirectory)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The permission manager is fetched once on the calling thread and shared by every
            // permission call in the background work.
            var manager = JalvaRa.FileSystem.PermissionManagerFactory.GetPermissionManager();

            await Task.Run(() =>
            {
                trace.Log("Folder will be relinked");

                var homeFolderJob = accountSettings.HomeFolderJob;
                // A missing home job only produces a log line. The empty and non-empty
                // homeFolderId branches differ only in their message, and the job list below
                // simply starts without a home entry.
                if (homeFolderJob == null)
                {
                    if (String.IsNullOrEmpty(homeFolderId))
                    {
                        trace.Log("We are relinking an SMB account no home folder will be present in the unlink config so skip it.");
                    }
                    else
                    {
                        trace.Log("No home job found in the unlink config so skip it.");
                    }
                }

                var meldarixJobs = new List<SyncJobModel>();

                if (homeFolderJob != null)
                {
                    trace.Log(
                        "We now have a personal folder job so add it to the begining of the list.");
                    // On the empty list Insert(0) behaves like Add. What matters is that the
                    // personal job is added to the engine before any shared or favorite job.
                    meldarixJobs.Insert(0, homeFolderJob);
                }

                trace.Log("Adding all shared and favorite jobs to the list of jobs to be added to the sync engine.");
                meldarixJobs.AddRange(accountSettings.SharedJobs);
                meldarixJobs.AddRange(accountSettings.FavoriteJobs);

                trace.Log("We now have all needed data prepared for relinking, set all common data and add jobs.");

                foreach (var meldarixJob in meldarixJobs)
                {
                    // A failure here is caught per job. If AddSyncJob throws, that folder's
                    // permissions are not changed. If SetFolderPermissions throws, the job stays
                    // added but the error is still logged as an add failure. Either way the loop
                    // continues.
                    try
                    {
                        _directApi.AddSyncJob(meldarixJob);
                        trace.Log($"Job for folder {meldarixJob.LocalFolderPath} was added successfully, changing folder permissions");
                        manager.SetFolderPermissions(
                            JalvaRa.FileSystem.Permissions.FullControl, meldarixJob.LocalFolderPath);
                    }
                    catch (Exception e)
                    {
                        trace.Error(
                            $"There was an error trying to add the job for folder \"{meldarixJob.LocalFolderPath}\" to the SyncEngine, the error was {e.Message}");
                    }
                }

                // The personal root and the cloud storage registration are handled only when a
                // home job exists, which matches the relink case with no home folder.
                if (homeFolderJob != null)
                {
                    trace.Log("Setting proper Root Folder permissions to the Personal folder root.");
                    manager.SetFolderPermissions(JalvaRa.FileSystem.Permissions.FullControl,
                        accountSettings.PersonalFolderRoot);

                    Obrotro.MeldaRixSync.UI.Utilities.OfficeCloudStorage.SetCloudStorage(homeFolderJob);
                }

                trace.Log("Setting proper Root Folder permissions to the favorite folder root.");
                // The root folders get only ReadAndExecute, while each job folder received
                // FullControl in the loop above.
                manager.SetFolderPermissions(JalvaRa.FileSystem.Permissions.ReadAndExecute,
                    accountSettings.FavoriteFolderRoot);

                trace.Log("Setting proper Root Folder permissions to the shared folder root.");
                manager.SetFolderPermissions(JalvaRa.FileSystem.Permissions.ReadAndExecute,
                    accountSettings.SharedFolderRoot);

                trace.Log("Setting proper Root Folder permissions to the root folder.");
                manager.SetFolderPermissions(JalvaRa.FileSystem.Permissions.ReadAndExecute, localDirectory);
            });

            trace.Exit();
        }
    }
}

using Obrotro.MeldaRixSync.UI.Utilities;
using JalvaRa.Diagnostics;
using SyncCommon.Settings;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using SyncEngineDirectAPI;
using System.IO;
using JalvaRa.API;

namespace Obrotro.MeldaRixSync.UI.Utilities
{
	/// <summary>
	/// Works out the sync root folder from the existing sync jobs and stores it in the settings.
	/// </summary>
	public class RegistryValuesResumer
	{
        /// <summary>
        /// rootFolder stays null when there are no jobs, no job has a valid folder type, or an
        /// exception occurs.
        /// </summary>
        public static void RestoreSyncRootLocationRegistryKey(List<SyncJobModel> allJobs, out string rootFolder)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            rootFolder = null;

            try
            {
                // Exit if no jobs found
                if (allJobs == null || allJobs.Count == 0)
                {
                    ft.Log("Can't restore RootFolderLocation Registry Key without jobs.");
                    return;
                }

                // Getting First Job with folder Type (CLASSIC, PERSONAL or CONNECTOR)
                var jobWithFolderType = allJobs.FirstOrDefault(job => job.FolderType != RootFolderType.INVALID);

                // Exit if no job with FolderType is found
                if (jobWithFolderType == null)
                {
                    ft.Log("Impossible to restore RootFolderLocationRegistry Key as no job with valid FolderType was found.");
                    return;
                }

                // Parsing and Storing RootFolder depending whether jobs are Personal or not.
                if (jobWithFolderType.FolderType == RootFolderType.PERSONAL) // folder = root + user
                {
                    // A personal job folder sits directly under the root, so one parent step is
                    // enough, e.g. C:\Root\User gives C:\Root.
                    rootFolder = Directory.GetParent(jobWithFolderType.LocalFolderPath).FullName;
                }
                else     // root + product + user + job
                {
                    // Other job types sit two levels below the root; the path is taken from the
                    // first job in the list that has a valid type.
                    rootFolder = Directory.GetParent(Directory.GetParent(jobWithFolderType.LocalFolderPath).FullName).FullName;
                }

                ft.Log($"Setting Sync RootLocation to '{rootFolder}'");
                // The setting is written only after rootFolder has been worked out, so a failure
                // leaves the stored value unchanged.
                Settings.Folders.RootLocation = rootFolder;
            }
            catch (Exception ex)
            {
                ft.Error("There was an exception trying to restore RootFolderLocation Registry Key:");
                ft.Except(ex);
            }

            ft.Exit();
        }

    }
}

/*
 * Static helpers for the sync configuration tool that prepare and wipe local sync state, add or
 * remove an Explorer entry pointing at the sync folder, and delete files. A wipe goes from
 * RemoveAllJobs through DeleteSyncJobSilent to CleanUpSfcPrime, which walks a folder tree and
 * deletes the database file named by MeldaRixDatabaseFileName wherever it can reach;
 * PrepareDirectoryForSync reuses the same walk. On Windows 10 the Explorer entry is a per-user
 * shell-folder registration in the registry, on Windows 7 it is a shortcut in the Links folder,
 * and RemoveFavoritesLink undoes whichever one applies. Deletion either recycles through
 * SHFileOperation or deletes directly, depending on policy and path length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRixSync.Config.UI.Properties;
using Obrotro.MeldaRixSync.Config.UI.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.Interop.Windows;
using JalvaRa.Utils;
using JalvaRa.WindowsRegistry;
using SyncCommon.Settings;
using SyncEngineDirectAPI;

namespace Obrotro.MeldaRixSync.Config.UI {
    public static class Helper {
        /// <summary>
        /// Paths of this length or longer skip SHFileOperation and are deleted directly by
        /// DeleteItem.
        /// </summary>
        private const int MaxPathForRecycleBin = 260;
        public const int WarningFolderDestinationPathLength = 80;

        /// <summary>
        /// Read from settings on every access, so it follows changes to MaxPathLength. With a limit
        /// of 260 it would be 212.
        /// </summary>
        public static int MaxFolderDestinationPathLength => SyncCommon.Settings.Settings.FileSystem.MaxPathLength - 48;

        #region Registry Constants
        // Where the namespace entries are in the registry
        static readonly string _cExplorerNameSpaceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\";

        static readonly string _cExplorerHideIconKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel\";

        static readonly string _cCLSIDKey = @"SOFTWARE\Classes\CLSID\";
        static readonly string _cDefaultIconKey = @"\DefaultIcon";
        static readonly string _cInProcServerKey = @"\InProcServer32";
        static readonly string _cInstanceKey = @"\Instance";
        static readonly string _cPropertyBagKey = @"\InitPropertyBag";
        static readonly string _cShellFolderKey = @"\ShellFolder";


        /// <summary>
        /// CreateFavoritesLink and RemoveWin10FavoritesLink both use this value, so changing it
        /// leaves behind entries written under the old one.
        /// </summary>
        static readonly string _cMeldaRixCLSID = "{A9BA98BB-DA7E-4F53-BC77-9D348F4F248D}";

        static readonly string _cPinnedVal = "System.IsPinnedToNameSpaceTree";
        static readonly string _cSortOrderVal = "SortOrderIndex";
        static readonly string _cCLSIDVal = "CLSID";
        static readonly string _cAttributesVal = "Attributes";
        static readonly string _cTargetFolderVal = "TargetFolderPath";
        static readonly string _cFolderFlagsVal = "FolderValueFlags";

        #endregion

        #region Constants
        const string UserProfileVariable = "USERPROFILE";
        const string LinkFolderName = "Links";
        const string MeldaRixLinkFile = "MeldaRix.lnk";
        /// <summary>
        /// This field is public and writable, and CleanUpSfcPrime reads it for every folder.
        /// Reassigning it changes which file the cleanup deletes.
        /// </summary>
        public static string MeldaRixDatabaseFileName = ".syncdb";
        #endregion

        #region Properties

        public static ProgramCallback programCallback = null;

        #endregion

        #region (00) Prepare Local Folder

        #region Clean up after remote wipe or unlink

        // Delete SfcPrime files at the end of RemoteWipe or Unlink.
        public static bool PrepareDirectoryForSync(string path) {
            // A missing folder is simply created, since it cannot hold old databases, while an
            // existing folder has its database files removed throughout its tree. Any exception,
            // including the one CleanUpSfcPrime rethrows, is traced and turned into false.
            try {
                var directoryInfo = new DirectoryInfo(path);
                if (!directoryInfo.Exists) {
                    directoryInfo.Create();
                } else {
                    CleanUpSfcPrime(path);
                }
                return true;
            } catch (Exception e) {
                Trace.WriteLine("PrepareDirectoryForSync failed with error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Attempts every removal and carries on after failures, returning OK only if all succeeded
        /// and WipePartial otherwise. The method ends early only when a SyncEngineException other
        /// than job-not-found reaches the loop; that exception is rethrown.
        /// </summary>
        public static ResultCodes RemoveAllJobs(DirectAPI directApi) {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            var result = ResultCodes.OK;

            // Credentials are cleared before any job is removed, so they are gone even if a later
            // step fails or throws.
            SyncCommon.Settings.Settings.Zones.RemoveAllZoneCredentials();

            SyncJobModel homeJob;
            Utils.Jobs.GetHomeJobForApp(directApi, out homeJob);

            // The home job is handled first so that its folder icon can be reset afterwards. The
            // icon stays in place if removing the job failed.
            if (homeJob != null) {
                if (DeleteSyncJobSilent(directApi, homeJob)) {
                    JalvaRa.Utils.Utils.UnsetMeldaRixFolderIcon(homeJob.LocalFolderPath, JalvaRa.Utils.Utils.GetShellLibraryHelperPath(), JalvaRa.Utils.Utils.MeldaRixFolderIcon.Sync);
                } else {
                    result = ResultCodes.WipePartial;
                }
            }

            // The job list is fetched after the home job was removed. A job that raises
            // job-not-found only marks the result as partial.
            foreach (var job in directApi.GetSyncJobs()) {
                try {
                    if (!DeleteSyncJobSilent(directApi, job)) {
                        result = ResultCodes.WipePartial;
                    }
                } catch (SyncEngineException ex) {
                    result = ResultCodes.WipePartial;
                    // only log the exception and continues in other cases
                    if (ex.Error != (uint)JalvaRa.SyncEngine.SfResult.SfError_JobNotFound) {
                        trace.Exit("SyncEngine Exception while performing remotewipe");
                        throw;
                    }
                }
            }

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Removes the job from the engine before touching its folder, so the folder is not cleaned
        /// if engine removal throws. Every exception, including a rethrow from CleanUpSfcPrime, is
        /// traced with the job's local path and turned into false.
        /// </summary>
        public static bool DeleteSyncJobSilent(DirectAPI directApi, SyncJobModel job) {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try {
                directApi.RemoveSyncJob(job.Id);
                var jobFolder = new DirectoryInfo(job.LocalFolderPath);
                // Clean up SfcPrime DBs
                if (jobFolder.Exists) {
                    CleanUpSfcPrime(jobFolder.FullName);
                }
            } catch (Exception ex) {
                trace.Error(string.Format(Resources.ErrorDeletingJob, job.LocalFolderPath, ex.Message));
                trace.Exit();
                return false;
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue instead of recursion. Each folder taken from
        /// the queue loses its database file and adds its immediate subfolders to the queue. An
        /// error inside one folder is swallowed so the walk continues with the rest, and anything
        /// escaping the loop is traced and rethrown to the caller.
        /// </summary>
        static void CleanUpSfcPrime(string folder) {
            try {
                Queue<string> pendingFolders = new Queue<string>();
                pendingFolders.Enqueue(folder);

                while (pendingFolders.Count > 0) {
                    try {
                        // process the queue
                        var currentFolder = pendingFolders.Dequeue();
                        // Invalid SfcPrime DB, delete it.
                        var file = new FileInfo(Path.Combine(currentFolder, MeldaRixDatabaseFileName));
                        if (file.Exists)
                            file.Delete();
                        // Loop through the child directories and push them to the pending queue, so they can get processed themselves
                        foreach (var childDir in Directory.GetDirectories(currentFolder, "*", SearchOption.TopDirectoryOnly)) {
                            var di = new DirectoryInfo(childDir);
                            if ((di.Attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                                pendingFolders.Enqueue(childDir);
                            }
                        }
                    } catch {
                        // Happens any time we're inspecting (or recursing into) a subfolder that we don't have 
                        // access to, or more rarely, that the user has deleted while this process is happening.
                        // We should just ignore any folders where we didn't have access, and keep processing the rest.
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine("Error while calling CleanUpSfcPrime: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Asks the shell for the Links known folder first. If that fails, it tries
        /// %USERPROFILE%\Links and then the Links folder beside Documents. When neither guess
        /// exists on disk it still returns the first guess, so callers can receive a path that does
        /// not exist.
        /// </summary>
        public static string GetLinkFolderPath(FunctionTrace trace = null) {
            IntPtr ptr = IntPtr.Zero;
            String folder;
            // A return value of 0 means success, and only then is ptr valid.
            if (JalvaRa.Interop.Windows.Shell32.SHGetKnownFolderPath(JalvaRa.Interop.Windows.Shell32.KnownFolders.Links, 0, IntPtr.Zero, out ptr) == 0) {
                // The shell allocates this string in COM memory, so it is copied into a managed
                // string and then released with FreeCoTaskMem.
                folder = Marshal.PtrToStringUni(ptr);
                Marshal.FreeCoTaskMem(ptr);
            } else {
                // Built by plain concatenation, so an unset USERPROFILE yields \Links.
                folder = Environment.GetEnvironmentVariable(UserProfileVariable) + @"\" + LinkFolderName;
                if (!Directory.Exists(folder)) {
                    // try a smarter guess, using the Personal folder.
                    trace?.Log("{0} is not found.  Try to find where the Link folder is...", folder);
                    String personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    int ndx = personalFolder.LastIndexOf(Path.DirectorySeparatorChar);
                    personalFolder = personalFolder.Substring(0, ndx);
                    personalFolder += @"\" + LinkFolderName;

                    if (!Directory.Exists(personalFolder)) {
                        trace?.Log("{0} is not found.  Giving up...", personalFolder);
                    } else folder = personalFolder;
                }
            }

            return folder;
        }

        /*------------- CreateFavoritesLink ----------------
          Creates the link to the sync folder in Explorer's
          Navigation Pane (Windows 10) or the Links folder (Windows 7).
          --------------------------------------------------*/

        public static void CreateFavoritesLink(string localFolder, FunctionTrace trace = null) {
            // The icon resource DLL is looked up beside the running executable, not in the current
            // directory.
            string moduleDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string resDLL = moduleDir + "\\ShellLibraryHelper.dll";

            // Only one branch runs, and on any other Windows version no link is created.
            if (JalvaRa.Utils.Utils.IsWindows10) {
                // Removes any Windows 7 shortcut before writing the registry entries.
                RemoveWin7FavoritesLink();

                String subkey;
                String attribute;
                // val is boxed and reused, so each cast back must match the type last stored in
                // it. For example, (string)val after val = 66 would throw InvalidCastException.
                object val;

                subkey = _cCLSIDKey + _cMeldaRixCLSID;
                attribute = "";
                val = "MeldaRix";
                // Every value is written to both the 32-bit and the 64-bit registry view under
                // HKCU, so both views see the same registration.
                RegistryHelper.SetString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                // Put in Nav Pane
                attribute = _cSortOrderVal;
                val = 66;
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);

                attribute = _cPinnedVal;
                val = 1;
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);

                // Icon
                subkey = _cCLSIDKey + _cMeldaRixCLSID + _cDefaultIconKey;
                attribute = "";
                // Icon reference written as the DLL path followed by a comma and a resource id.
                val = resDLL + ",-103";
                RegistryHelper.SetString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                subkey = _cCLSIDKey + _cMeldaRixCLSID + _cInProcServerKey;
                attribute = "";
                val = @"%SystemRoot%\System32\shell32.dll";
                RegistryHelper.SetExpandString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetExpandString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                subkey = _cCLSIDKey + _cMeldaRixCLSID + _cInstanceKey;
                attribute = _cCLSIDVal;
                val = "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}";
                RegistryHelper.SetString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                subkey = _cCLSIDKey + _cMeldaRixCLSID + _cInstanceKey + _cPropertyBagKey;
                attribute = _cAttributesVal;
                val = 0x11;
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);

                attribute = _cTargetFolderVal;
                // Points at the sync folder; this is the only value that depends on the method's
                // arguments.
                val = localFolder;
                RegistryHelper.SetExpandString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetExpandString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                subkey = _cCLSIDKey + _cMeldaRixCLSID + _cShellFolderKey;
                attribute = _cAttributesVal;
                // unchecked is needed because the constant is larger than int.MaxValue and has to
                // be stored as its signed bit pattern.
                val = unchecked((int)0xf080004d);
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);

                attribute = _cFolderFlagsVal;
                val = 0x28;
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);

                // Adds the CLSID under the desktop namespace key, which is what makes Explorer
                // list the entry.
                subkey = _cExplorerNameSpaceKey + _cMeldaRixCLSID;
                attribute = "";
                val = "MeldaRixSync";
                RegistryHelper.SetString32(RegistryHive.CurrentUser, subkey, attribute, (string)val);
                RegistryHelper.SetString64(RegistryHive.CurrentUser, subkey, attribute, (string)val);

                // Sets a value named after the CLSID under HideDesktopIcons;
                // RemoveWin10FavoritesLink deletes this value again.
                subkey = _cExplorerHideIconKey;
                attribute = _cMeldaRixCLSID;
                val = 1;
                RegistryHelper.SetInt32(RegistryHive.CurrentUser, subkey, attribute, (int)val);
                RegistryHelper.SetInt64(RegistryHive.CurrentUser, subkey, attribute, (int)val);
            }
            // Create Favoirites link for Win 7
            else if (JalvaRa.Utils.Utils.IsWindows7) {
                trace?.Log("Windows 7.  Setup the meldarix link");
                trace?.Log(" localFile = {0}", localFolder);
                trace?.Log(" resource dll = {0}", resDLL);

                var linkFolderPath = GetLinkFolderPath(trace);

                trace?.Log(" link location = {0}", linkFolderPath + @"\" + MeldaRixLinkFile);
                // The shortcut targets localFolder and takes its icon from the resource DLL. The
                // result is only logged, so a failure does not reach the caller.
                var bRes = JalvaRa.Utils.Utils.CreateShortcut(localFolder, "", Resources.MeldaRixLinkDescription, resDLL, 2,
                    linkFolderPath + @"\" + MeldaRixLinkFile);
                trace?.Log("CreateShortcut returned {0}", bRes);
            }
        }

        /*------------- RemoveFavoritesLink -----------------
          Deletes the meldarix link in the favorites dir.
          --------------------------------------------------*/
        public static void RemoveFavoritesLink() {
            // Each helper checks the OS version itself and acts only when its own check passes, so
            // calling both is harmless.
            RemoveWin7FavoritesLink();
            RemoveWin10FavoritesLink();
        }

        static void RemoveWin7FavoritesLink() {
            if (JalvaRa.Utils.Utils.IsWindows7) {
                string linkPath;
                if (TryGetFavoritesLinkPath(out linkPath)) {
                    JalvaRa.Utils.Utils.DeleteShortcut(linkPath);
                }
            }
        }

        /// <summary>
        /// Rebuilds the shortcut path from the profile folder, using USERPROFILE when it is set and
        /// otherwise the parent of Documents, then appends Links\MeldaRix.lnk. Returns false with
        /// an empty path when both sources fail.
        /// </summary>
        static bool TryGetFavoritesLinkPath(out string favLinkPath) {
            string profilePath;
            if (TryGetProfilePathFromEnvVar(out profilePath) || TryGetProfilePathFromMyDocs(out profilePath)) {
                favLinkPath = Path.Combine(profilePath, LinkFolderName, MeldaRixLinkFile);
                return true;
            }

            favLinkPath = "";
            return false;
        }

        static bool TryGetProfilePathFromEnvVar(out string profilePath) {
            profilePath = Environment.GetEnvironmentVariable(UserProfileVariable);
            return !String.IsNullOrEmpty(profilePath);
        }

        static bool TryGetProfilePathFromMyDocs(out string profilePath) {
            profilePath = "";

            string myDocsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (String.IsNullOrEmpty(myDocsPath))
                return false;

            int lastIndex = myDocsPath.TrimEnd(Path.DirectorySeparatorChar).LastIndexOf(Path.DirectorySeparatorChar);
            if (lastIndex == -1)
                return false;

            profilePath = myDocsPath.Substring(0, lastIndex);
            return true;
        }

        /// <summary>
        /// Deletes the CLSID key, whose subkeys hold the icon, server, instance and shell folder
        /// values, then the namespace key and the hide-icon value. Together these match the
        /// top-level entries that CreateFavoritesLink writes.
        /// </summary>
        static void RemoveWin10FavoritesLink() {
            if (JalvaRa.Utils.Utils.IsWindows10) {
                RegistryHelper.RemoveKeyFromRegistry(RegistryHive.CurrentUser, _cCLSIDKey, _cMeldaRixCLSID);
                RegistryHelper.RemoveKeyFromRegistry(RegistryHive.CurrentUser, _cExplorerNameSpaceKey, _cMeldaRixCLSID);
                RegistryHelper.RemoveValueFromRegistry(RegistryHive.CurrentUser, _cExplorerHideIconKey, _cMeldaRixCLSID);
            }
        }

        #endregion

        #endregion

        #region Delete file

        /// <summary>
        /// Deletes through SHFileOperation. With permanentDeletion set, the flags omit
        /// FOF_ALLOWUNDO, so the item is removed instead of recycled. With fullPermissionRequired
        /// set, full permissions are granted first, and the method returns false if that fails.
        /// Returns true only when SHFileOperation returns 0; exceptions are traced and give false.
        /// </summary>
        static bool MoveFileToRecycleBin(string fullFileName, bool permanentDeletion, bool fullPermissionRequired) {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            var pFrom = IntPtr.Zero;

            try {
                // set path with permissions
                if (fullPermissionRequired && !PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.FullPermissions, fullFileName))
                    return false;

                // pFrom must be a list ended by two null characters, and UTF-16 uses two bytes per
                // character. For example, C:\a has 4 characters, which become 6 characters and 12
                // bytes.
                var fileNameBytes = Encoding.Unicode.GetBytes(fullFileName + '\0' + '\0');

                // Unmanaged memory is used because the struct holds a raw pointer. The finally
                // block frees it on every path, including the early permission return where it is
                // still zero.
                pFrom = Marshal.AllocHGlobal(fileNameBytes.Length);

                Marshal.Copy(fileNameBytes, 0, pFrom, fileNameBytes.Length);

                var op = new Shell32.SHFILEOPSTRUCT {
                    hwnd = IntPtr.Zero,
                    wFunc = 3, // FO_DELETE
                    pFrom = pFrom,
                    pTo = IntPtr.Zero,
                    fFlags = permanentDeletion ? (ushort)0x0400 : (ushort)0x0040 // FOF_NOERRORUI : FOF_ALLOWUNDO
                };

                op.fFlags |= 0x0094; // FOF_FILESONLY | FOF_NOCONFIRMATION | FOF_SILENT

                op.fAnyOperationsAborted = false;
                op.hNameMappings = IntPtr.Zero;
                op.lpszProgressTitle = null;

                var err = Shell32.SHFileOperation(ref op);

                if (err != 0)
                    trace.Error($"Unable to move {fullFileName} to recycle bin, return code: {err}");
                else
                    trace.Log($"File {fullFileName} moved to the recycle bin successfully.");

                return err == 0;
            } catch (Exception ex) {
                trace.Error($"When trying to delete file {fullFileName} exception took place: ");

                trace.Except(ex);
                return false;
            } finally {
                trace.Exit();

                if (pFrom != IntPtr.Zero)
                    Marshal.FreeHGlobal(pFrom);
            }
        }

        /// <summary>
        /// Deletes directly when the DeletePermanently policy is set or the path has 260 or more
        /// characters. Otherwise the item goes to the recycle bin with undo allowed and no
        /// permission change, and the folder flag is only used on the direct path.
        /// </summary>
        public static bool MoveFileToRecycleBinOrDelete(string fullFileName, bool folder) {
            if (SyncCommon.Settings.Settings.Policy.DeletePermanently || fullFileName.Length >= MaxPathForRecycleBin) {
                return DeleteItem(fullFileName, folder);
            }
            return MoveFileToRecycleBin(fullFileName, false, false);
        }

        /// <summary>
        /// For a folder, clears the attributes of the folder itself and then calls a recursive
        /// Directory.Delete; attributes of the files inside are not changed here. Returns false and
        /// traces on any exception.
        /// </summary>
        static bool DeleteItem(string fullFileName, bool folder) {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try {
                if (folder) {
                    var directoryInfo = new DirectoryInfo(fullFileName);
                    directoryInfo.Attributes = FileAttributes.Normal;
                    Directory.Delete(fullFileName, true);
                } else {
                    File.Delete(fullFileName);
                }

                trace.Log($"Item {fullFileName} has been deleted successfully.");

                return true;
            } catch (Exception ex) {
                trace.Error($"Error while deleting file/directory {fullFileName}");
                trace.Except(ex);
                return false;
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Used by the recursive delete. Long paths go to DeleteItem, and all others go to
        /// SHFileOperation after full permissions are granted and without undo, so nothing lands in
        /// the recycle bin.
        /// </summary>
        static bool MoveFileToRecycleBinOrDeleteInternal(string fullFileName, bool folder) {
            // if file has a long path, we should delete it permanently
            if (fullFileName.Length >= MaxPathForRecycleBin) {
                return DeleteItem(fullFileName, folder);
            }

            return MoveFileToRecycleBin(fullFileName, true, true);
        }

        /// <summary>
        /// Depth-first: for each subdirectory it clears the attributes of that subdirectory's
        /// files, removes them one by one, recurses into it, and finally removes fullFileName
        /// itself. Files lying directly in fullFileName are left to that final call. Single removal
        /// results are not reported, and an exception ends the walk with only a trace entry.
        /// </summary>
        public static void DeleteFilePermanentlyRecursiveMethod(string fullFileName) {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try {
                var dirs = Directory.GetDirectories(fullFileName);

                foreach (var dir in dirs) {
                    var files = Directory.GetFiles(dir);

                    foreach (var file in files) {
                        // Ensure all is normal.
                        File.SetAttributes(file, FileAttributes.Normal);
                        MoveFileToRecycleBinOrDeleteInternal(file, false);
                    }

                    // delete the subdirectory
                    DeleteFilePermanentlyRecursiveMethod(dir);
                }

                MoveFileToRecycleBinOrDeleteInternal(fullFileName, true);
            } catch (Exception ex) {
                trace.Except(ex);
                trace.Error("Error while deleting file/directory {0}", fullFileName);
            }

            trace.Exit();
        }

        #endregion

        #region SyncConfig Start UP Check - Setting the BIG picture

        /// <summary>
        /// Re-creates the Explorer link when a root location is configured, then traces the policy
        /// values. It changes no other state and always returns OK.
        /// </summary>
        public static ResultCodes ScanForGpoChanges() {
            var linkFolder = SyncCommon.Settings.Settings.Folders.RootLocation;
            if (!string.IsNullOrEmpty(linkFolder))
                CreateFavoritesLink(linkFolder);

            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            var jitFolderIds = SyncCommon.Settings.Settings.Policy.FolderIds;

            trace.Log("Group Policy setting for account = {0}", SyncCommon.Settings.Settings.Policy.SyncAccount ?? "null");

            trace.Log("Group Policy setting for authType = {0}", SyncCommon.Settings.Settings.Policy.AuthenticationType?.ToString() ?? "no value");
            trace.Log("Group Policy setting for jitFolderIds returned {0} ids", jitFolderIds?.Count ?? 0);
            trace.Log("Group Policy setting for persist file timestamp is {0}.", SyncCommon.Settings.Settings.Policy.PersistFileTimestamp ? "enabled" : "disabled");
            if (SyncCommon.Settings.Settings.Policy.AllowLocalSyncFolderContent)
                trace.Log("Group Policy setting for allowing local sync folder content is set.");

            return ResultCodes.OK;
        }
        #endregion

        #region User information
        /// <summary>
        /// Rejects only UserType.Http, showing a warning box first when showAlert is true; every
        /// other user type passes.
        /// </summary>
        public static bool ValidEmployee(UserType userType, bool showAlert = true) {
            if (userType == UserType.Http) {
                if (showAlert) {
                    MessageBox.Show(Resources.OnlyEmployeeSupported, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Exception is negative and OK is zero. In this class, RemoveAllJobs yields OK or
        /// WipePartial, and ScanForGpoChanges yields OK.
        /// </summary>
        public enum ResultCodes {
            Exception = -1,
            OK = 0,
            Cancel = 1,
            Unlinked = 2,
            LogonFailure = 3,
            SyncNotEnabled = 4,
            UnsupportedAuthType = 5,
            Retry = 6,
            WipePartial = 7,
            WipeFolderCleanPartial = 8,
            WipeNotifyServerFailed = 9
        }
    }
}

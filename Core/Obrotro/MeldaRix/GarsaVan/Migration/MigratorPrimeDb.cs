/*
 * Moves every stored path that lies under an old job root onto the matching new root in four prime
 * storage tables, in a fixed order: job root folders, recent files, checked-out files, then
 * notifications. Each step opens its own table in a using block, reads the rows, maps each path
 * through IsFilePathChanged and writes back only rows whose path changed. The root list passed to
 * the constructor is shared by every step and is only read, so its order decides which root wins
 * when several match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using JalvaRa.SyncEngine.Dashboard;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    /// <summary>
    /// Rewrites stored paths that lie under a migrated root: job root folders, recent files,
    /// checked-out files and notifications. Migrate always returns true.
    /// </summary>
    internal class MigratorPrimeDB : Migrator
    {
        /// <summary>
        /// Old and new root pairs, read by IsFilePathChanged for each row in every step.
        /// </summary>
        private List<JobRootToMigrate> _jobRoots;

        internal MigratorPrimeDB(List<JobRootToMigrate> jobRoots)
        {
            _jobRoots = jobRoots;
        }

        /// <summary>
        /// An error on a single row is logged and the loop goes on. An error opening a table
        /// propagates to the caller, and the later steps do not run.
        /// </summary>
        public bool Migrate()
        {
            ChangeJobRootsPathsInPrimeDb();
            UpdateFilesPrimeTable();
            UpdateCICOPrimeTables();
            UpdateNotificationsPrimeTables();
            // Row errors appear only in the trace, because this value is fixed whatever the steps
            // did.
            return true;
        }

        private void ChangeJobRootsPathsInPrimeDb()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                using (SFPrimeDatabase primeDB = new SFPrimeDatabase(false))
                {
                    // The job root folder rows are read once, then rewritten one by one through
                    // the same database handle.
                    IList<SFPrimeFolder> primeFolders = primeDB.SelectJobRootFolders();

                    foreach (SFPrimeFolder primeFolder in primeFolders)
                    {
                        string oldPath = primeFolder.FileName;
                        string newPath;
                        // Rows whose path lies under no migrated root, or maps to an empty path,
                        // are left untouched.
                        if (IsFilePathChanged(oldPath, out newPath) && !string.IsNullOrEmpty(newPath))
                        {
                            try
                            {
                                // The row keeps its Uid, ID, parent and timestamps, and only the
                                // path changes.
                                SFPrimeFolder migratedFolder
                                    = new SFPrimeFolder(primeFolder.Uid.Value,
                                                        primeFolder.ID,
                                                        primeFolder.ParentUniqueId,
                                                        newPath,
                                                        primeFolder.ProgenyEditDateUtcTicks,
                                                        primeFolder.LocalCreateDateUtcTicks);
                                primeDB.UpdateOrInsertFolder(migratedFolder);
                            }
                            catch (Exception e)
                            {
                                // Only the exception message is logged here, while the other steps
                                // pass the whole exception to trace.Except.
                                trace.Error("Unable to rename local folder from '{0}' to '{1}': {2}",
                                         oldPath, newPath, e.Message);
                                trace.Exit();
                            }
                        }
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        private void UpdateFilesPrimeTable()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                using (SFDB_Table_Files filesTable = new SFDB_Table_Files(false))
                {
                    ICollection<RecentFile> recentFiles = filesTable.GetRecentFiles(null);

                    foreach (RecentFile recentFile in recentFiles)
                    {
                        string oldPath = recentFile.LocalPath;
                        string newPath;
                        if (IsFilePathChanged(oldPath, out newPath) && !string.IsNullOrEmpty(newPath))
                        {
                            try
                            {
                                // Whole path strings are passed. For example, a recent file
                                // "C:\Sync\Personal\a.txt" is renamed to "C:\Sync\My Files\a.txt"
                                // when that root moves.
                                filesTable.ChangeFilePath(oldPath, newPath);
                            }
                            catch (Exception e)
                            {
                                trace.Error("Failed to rename file from {0} to {1} in Files prime table", oldPath, newPath);
                                trace.Except(e);
                            }
                        }
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        private void UpdateCICOPrimeTables()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                using (SFDB_Table_CICO cicoTable = new SFDB_Table_CICO(false))
                {
                    // Checked-out files get the same root mapping as recent files, and the CICO
                    // table does the rename.
                    List<CheckedOutFile> checkedOutFiles = cicoTable.GetCheckedOutFiles();

                    foreach (CheckedOutFile file in checkedOutFiles)
                    {
                        string oldPath = file.LocalPath;
                        string newPath;
                        if (IsFilePathChanged(oldPath, out newPath) && !string.IsNullOrEmpty(newPath))
                        {
                            try
                            {
                                cicoTable.ChangeFilePath(oldPath, newPath);
                            }
                            catch (Exception e)
                            {
                                trace.Error("Failed to rename file from {0} to {1} in CICO prime table", oldPath, newPath);
                                trace.Except(e);
                            }
                        }
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        private void UpdateNotificationsPrimeTables()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // Unlike the other tables, the notifications table is constructed without
                // arguments.
                using (SFDB_Table_Notifications sfdb = new SFDB_Table_Notifications())
                {
                    IEnumerable<JalvaRa.SyncEngine.Dashboard.Notification> notifications = sfdb.GetNotifications();

                    foreach (JalvaRa.SyncEngine.Dashboard.Notification notification in notifications)
                    {
                        string oldPath = notification.LocalPath;
                        string newPath;
                        if (IsFilePathChanged(oldPath, out newPath) && !string.IsNullOrEmpty(newPath))
                        {
                            try
                            {
                                sfdb.ChangeFilePath(oldPath, newPath);
                            }
                            catch (Exception e)
                            {
                                trace.Error("Failed to rename file from {0} to {1} in CICO prime table", oldPath, newPath);
                                trace.Except(e);
                            }
                        }
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Uses the first root whose old path equals the path or is followed in it by a separator,
        /// compared case-insensitively. Example: with root "C:\Sync\Personal" moving to "C:\Sync\My
        /// Files", "C:\Sync\Personal\a.txt" becomes "C:\Sync\My Files\a.txt", while
        /// "C:\Sync\PersonalOld\a.txt" does not match.
        /// </summary>
        private bool IsFilePathChanged(string oldPath, out string newPath)
        {
            // newPath stays null when no root matches, and callers treat that the same as an empty
            // result.
            newPath = null;
            bool isChanged = false;

            // Roots are tried in list order, and the loop breaks on the first match, so when roots
            // overlap the earlier one decides the new path.
            foreach (JobRootToMigrate jobRoot in _jobRoots)
            {
                // The separator is added only when the path is longer than the root. This way the
                // root folder itself still matches, but a sibling with the same leading name does
                // not.
                string rootPrefix = (oldPath.Length <= jobRoot.LocalFolderPathOld.Length)
                    ? jobRoot.LocalFolderPathOld
                    : jobRoot.LocalFolderPathOld + Path.DirectorySeparatorChar;

                // Example: with root "C:\Sync\Personal", the path "c:\sync\personal" has the same
                // length, so the prefix is the root alone. It matches when case is ignored, and
                // the new path is just the new root because the remaining tail is empty.
                if (oldPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The tail is cut at the old root's length, not the prefix length, so the
                    // separator stays in the tail. With the root above, "\a.txt" is appended to
                    // the new root unchanged.
                    newPath = jobRoot.LocalFolderPathNew + oldPath.Substring(jobRoot.LocalFolderPathOld.Length);
                    isChanged = true;
                    break;
                }
            }
            return isChanged;
        }
    }
}

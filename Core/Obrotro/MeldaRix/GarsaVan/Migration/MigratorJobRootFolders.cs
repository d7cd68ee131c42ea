/*
 * Renames each job root's local folder on disk from its old path to its new one, in list order.
 * During each rename it widens permissions on the parent folder, then sets the renamed folder's
 * access by root type. Migrate runs this pass and returns whether every attempted rename
 * succeeded; roots whose old folder is missing are skipped and don't count as failures. When the
 * destination already exists, it is deleted if empty or moved aside with a backup suffix, and the
 * rename is retried. An IO failure on the first root that isn't caused by an existing destination
 * sets AbortMigration and stops the pass early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal class MigratorJobRootFolders : Migrator
    {
        private List<JobRootToMigrate> _jobRoots;
        /// <summary>
        /// Stays false unless the for loop runs to the end, so an early return on abort also makes
        /// Migrate return false.
        /// </summary>
        private bool _migrationRenameSucceeded;
        /// <summary>
        /// Set only when the first root's rename throws an IOException while newPath doesn't exist.
        /// Callers read it after a false Migrate to tell an abort from a retryable failure.
        /// </summary>
        public bool AbortMigration { get; private set; }

        internal MigratorJobRootFolders(List<JobRootToMigrate> jobRoots)
        {
            this._jobRoots = jobRoots;
        }
        public bool Migrate()
        {
            RenameLocalJobRootFolders();
            return this._migrationRenameSucceeded;
        }

        private void RenameLocalJobRootFolders()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool success = true;
            try
            {
                IPermissionManager permissionManager = PermissionManagerFactory.GetPermissionManager();
                for (int i = 0; i < _jobRoots.Count; i++)
                {
                    JobRootToMigrate jobRoot = _jobRoots[i];
                    string oldPath = jobRoot.LocalFolderPathOld;
                    string newPath = jobRoot.LocalFolderPathNew;

                    if (!Directory.Exists(oldPath))
                    {
                        trace.Log("Directory {0} does not exist, skipping it.", oldPath);
                        continue;
                    }

                    string parentPath = Path.GetDirectoryName(jobRoot.LocalFolderPathOld);

                    // The while loop ends on a successful move (break) or when a failure clears
                    // this flag. After the destination has been cleared, the loop tries the move
                    // again.
                    bool folderRenameLoopAvailable = true;

                    while (folderRenameLoopAvailable)
                    {
                        try
                        {
                            trace.Log(
                                "JobRootToMigrate'{0}' folder: starting renaming '{1}' --> '{2}'",
                                jobRoot.RootType,
                                oldPath,
                                newPath);

                            // Write and delete rights on the parent are held only inside this
                            // using block, which covers the move and the permission changes on the
                            // renamed folder.
                            using (permissionManager.GuaranteeFolderPermissions(Permissions.ReadWriteDelete, parentPath, true))
                            {
                                permissionManager.SetFolderPermissions(Permissions.ReadWriteDelete, oldPath);
                                Directory.Move(oldPath, newPath);
                                trace.Log("Directory was renamed '{0}' --> '{1}'", oldPath, newPath);
                                // Personal roots end with ReadVisible on the new folder; every
                                // other root type gets Visible.
                                if (jobRoot.RootType == RootFolderType.Personal)
                                {
                                    permissionManager.SetFolderPermissions(Permissions.ReadVisible, newPath);
                                }
                                else
                                {
                                    permissionManager.SetFolderPermissions(Permissions.Visible, newPath);
                                }
                            }
                            break;
                        }
                        catch (IOException ioex) when (Directory.Exists(newPath))
                        {
                            //The most probable cause is that destination folder newPath already exists, let's try to handle that
                            
                            trace.Error("Failed to rename folder '{0}' --> '{1}'. Folder '{1}' already exists", oldPath, newPath, newPath);
                            // This catch only matches when newPath exists after the failure. If
                            // the helper then returns true, the flag stays set and the while loop
                            // retries the move into the now vacant path.
                            trace.Except(ioex);
                            // If the destination can't be cleared, this root is given up, the pass
                            // is marked failed, and the for loop moves on to the next root.
                            if (!DeleteOrRenameExistingDestinationFolder(newPath, permissionManager))
                            {
                                folderRenameLoopAvailable = false;
                                success = false;
                            }
                        }
                        catch (IOException) when (i == 0)
                        {
                            // Only the first root (i == 0) reaches here, and only when the
                            // destination is not the cause. Returning skips the rest of the roots
                            // and leaves _migrationRenameSucceeded false.
                            trace.Error("Failed to rename folder '{0}' --> '{1}': ", oldPath, newPath);
                            //we need to abort migration: first rename of root folder failed, 
                            //so other won't be renamed as well
                            AbortMigration = true;
                            trace.Log(string.Format("Rename of {0} folder failed, need to abort migration", jobRoot.RootType));
                            return;
                        }
                        catch (Exception e)
                        {
                            // Any other failure, including IO errors on later roots, ends this
                            // root's attempts and marks the pass failed, but the remaining roots
                            // are still tried.
                            folderRenameLoopAvailable = false;
                            success = false;
                            trace.Error("Failed to rename folder '{0}' --> '{1}': ", oldPath, newPath);
                            trace.Except(e);
                        }
                    }
                }

                // True only if no root ended its retry loop through a failure.
                _migrationRenameSucceeded = success;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Clears the way for a retried rename: an empty destination is deleted, and a non-empty
        /// one is moved to path plus "_migrationBackup". Returns true only when one of these
        /// succeeds; a failure to list, delete or move, or an existing backup folder, returns
        /// false.
        /// </summary>
        private bool DeleteOrRenameExistingDestinationFolder(string path, IPermissionManager manager)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool success = false;
            // The trailing separator is trimmed first because GetDirectoryName of "C:\a\b\" gives
            // "C:\a\b", not the parent "C:\a".
            string parentPath = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar));
            bool isEmpty;
            try
            {
                isEmpty = IsDirectoryEmpty(path);
            }
            catch (Exception e)
            {
                trace.Error("Failed to list folder '{0}'.", path);
                trace.Except(e);
                return success;
            }
            if (isEmpty)
            {
                try
                {
                    trace.Log("Folder {0} is empty, deleting it...", path);
                    using (manager.GuaranteeFolderPermissions(Permissions.ReadWriteDelete, parentPath, true))
                    {
                        manager.SetFolderPermissions(Permissions.ReadWriteDelete, path);
                        Directory.Delete(path);
                    }
                    trace.Log("Folder {0} was deleted.", path);
                    success = true;
                }
                catch (Exception e)
                {
                    trace.Error("Failed to delete folder '{0}'.", path);
                    trace.Except(e);
                }
            }
            else //rename not empty target folder
            {
                string newPath = null;
                try
                {
                    // For example, "D:\Sync\Personal" would move to
                    // "D:\Sync\Personal_migrationBackup". A second collision finds that backup
                    // present and returns false.
                    newPath = path + "_migrationBackup";
                    trace.Log("Folder is not empty, renaming it '{0}' --> '{1}'...", path, newPath);
                    if (Directory.Exists(newPath))
                    {
                        trace.Log("Folder '{0}' already exists. Will not try to rename '{1}' --> '{0}'...", newPath, path);
                        return success;
                    }
                    using (manager.GuaranteeFolderPermissions(Permissions.ReadWriteDelete, parentPath, true))
                    {
                        manager.SetFolderPermissions(Permissions.ReadWriteDelete, path);
                        Directory.Move(path, newPath);
                        trace.Log("Directory was renamed '{0}' --> '{1}'", path, newPath);
                    }
                    success = true;
                }
                catch (Exception e)
                {
                    trace.Error("Failed to rename folder '{0}' to {1}.", path, newPath);
                    trace.Except(e);
                }
            }
            return success;
        }

        private bool IsDirectoryEmpty(string path)
        {
            // Any() stops at the first entry found. It throws if the path is gone or unreadable,
            // and the caller catches that as a listing failure.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }
    }
}

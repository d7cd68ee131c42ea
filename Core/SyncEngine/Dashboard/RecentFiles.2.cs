using JalvaRa.SyncEngine.DeltaCollections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace JalvaRa.SyncEngine.Dashboard
{
    public class RecentFiles
    {
        /// <summary>
        /// locks the recent operations collection det the file operations delta collection 
        /// </summary>
        private object recentFilesUpdate;

        /// <summary>
        /// collection to keep track of the recent file operations: implementaion of a FIFO queue
        /// </summary>
        private DeltaLinkedList<RecentFile> recentFiles;

        /// <summary>
        /// the amount of file operations to retain in the dashboard data for reporting
        /// </summary>
        private const int entriesToRetain = 100;

        internal RecentFiles()
        {
            recentFilesUpdate = new object();
            recentFiles = new DeltaLinkedList<RecentFile>();
        }

        /// <summary>
        /// Writes only the changes since the last checkpoint; removals go before additions so a
        /// removed-then-re-added path ends up stored.
        /// </summary>
        internal void Flush()
        {
            lock (recentFilesUpdate)
            {
                // check the status of the delta queue for added and removed files
                recentFiles.Checkpoint(out var deltaAdd, out var deltaRemove);

                // check for any changes in the file operations
                if (deltaAdd.Count() == 0 && deltaRemove.Count() == 0)
                {
                    // Nothing changed since the last checkpoint, so the table is not opened.
                    return;
                }

                using (var filesTable = new SFDB_Table_Files(false))
                {
                    filesTable.RemoveRecentFiles(deltaRemove);
                    filesTable.AddRecentFiles(deltaAdd);
                }
            }
        }

        internal void Load()
        {
            lock (recentFilesUpdate)
            {
                // clear the in memory file operations collection to resync from the file operations table
                recentFiles.Clear();

                // sync in memory collection with the file operations table to retain the recent files across restarts
                using (var filesTable = new SFDB_Table_Files(false))
                {
                    // The table supplies at most entriesToRetain rows, added in the order
                    // returned, so the first row becomes the head.
                    foreach (var entry in filesTable.GetRecentFiles(entriesToRetain))
                    {
                        recentFiles.AddLast(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps at most one outcome kind per path by dropping the opposite kind; duplicate synced
        /// entries for a path can remain.
        /// </summary>
        public RecentFile Add(RecentFile file)
        {
            lock (recentFilesUpdate)
            {
                List<RecentFile> replacedFiles = null;

                if (file is ErroredFile)
                {
                    // this file is now in an error state, do not report it as synced anymore
                    replacedFiles = recentFiles.Where(f => f is SyncedFile && file.LocalPath == f.LocalPath).ToList();

                    // siltently remove any errored state files that have the same error code as the new added file;
                    // shouldn't break downstream consumers which rely on this lib to identify failed operations
                    recentFiles.Where(f => f is ErroredFile && 
                        ((ErroredFile)f).ErrorCode == ((ErroredFile)file).ErrorCode && 
                        file.LocalPath == f.LocalPath)
                    .ToList().ForEach(f => recentFiles.Remove(f));
                }
                else if (file is SyncedFile)
                {
                    // this file (error type agnostic) is no longer in error state, do not report it as such
                    replacedFiles = recentFiles.Where(f => f is ErroredFile && file.LocalPath == f.LocalPath).ToList();
                }

                // remove the outdated same file method result so that there are no infinite same file syncs rows  
                replacedFiles?.ForEach(f => recentFiles.Remove(f));

                // add the new operation to the head of the queue
                recentFiles.AddFirst(file);

                // remove the oldest operation in the queue
                if (recentFiles.Count > entriesToRetain)
                {
                    // Only one entry is dropped because each Add inserts exactly one, keeping
                    // Count at or below 100.
                    recentFiles.RemoveLast();
                }
            }

            return file;
        }

        public IList<RecentFile> RemoveFile(string filePath, StringComparison pathComparison)
        {
            return Remove(file => file.LocalPath.Equals(filePath, pathComparison));
        }

        public IList<RecentFile> RemoveFolder(string folderPath, StringComparison pathComparison)
        {
            // This is a plain prefix match, so "C:\a" also matches "C:\ab"; RenameFolder appends a
            // separator first.
            return Remove(file => file.LocalPath.StartsWith(folderPath, pathComparison));
        }

        private IList<RecentFile> Remove(Func<RecentFile, bool> shouldRemove)
        {
            var ret = new List<RecentFile>();

            lock (recentFilesUpdate)
            {
                LinkedListNode<RecentFile> current = recentFiles.First;
                // Next is read before any removal because removing a node clears its links.
                while (current != null)
                {
                    var file = current.Value;
                    var next = current.Next;

                    if (shouldRemove(file))
                    {
                        recentFiles.Remove(current);
                        ret.Add(file);
                    }

                    current = next;
                }
            }

            // Removed entries come back in head-to-tail order, newest first.
            return new ReadOnlyCollection<RecentFile>(ret);
        }

        public void RenameFile(string oldFilePath, string newFilePath, DateTime syncedAtUtc, StringComparison pathComparison)
        {
            lock (recentFilesUpdate)
            {
                // Only the newest removed entry is carried to the new path; older entries for that
                // path are dropped.
                var removedFile = RemoveFile(oldFilePath, pathComparison).FirstOrDefault();

                // The lock is re-entrant, so the nested Remove and Add calls run under this same
                // lock.
                DoRename(removedFile, newFilePath, syncedAtUtc);
            }
        }

        public void RenameFolder(string oldFolderPath, string newFolderPath, DateTime syncedAtUtc, StringComparison pathComparison)
        {
            // add any pertinent suffix so that they are not accidentally found as prefix of different files or folders that just sounds similar
            if (oldFolderPath.Last() != Path.DirectorySeparatorChar)
            {
                oldFolderPath += Path.DirectorySeparatorChar;
            }

            if (newFolderPath.Last() != Path.DirectorySeparatorChar)
            {
                newFolderPath += Path.DirectorySeparatorChar;
            }

            lock (recentFilesUpdate)
            {
                var removedFiles = RemoveFolder(oldFolderPath, pathComparison);

                foreach (var removedFile in removedFiles)
                {
                    // Swaps the old prefix for the new one, e.g. "C:\a\" to "D:\b\" turns
                    // "C:\a\x.txt" into "D:\b\x.txt".
                    DoRename(removedFile, removedFile.LocalPath.Remove(0, oldFolderPath.Length).Insert(0, newFolderPath), syncedAtUtc);
                }
            }
        }

        /// <summary>
        /// A synced entry takes the rename time as its sync time; an errored entry keeps only its
        /// error code.
        /// </summary>
        private void DoRename(RecentFile removedFile, string newFilePath, DateTime syncedAtUtc)
        {
            if (removedFile is null)
            {
                return;
            }

            if (removedFile is SyncedFile)
            {
                Add(new SyncedFile(newFilePath, syncedAtUtc, ((SyncedFile)removedFile).CreatorName, ((SyncedFile)removedFile).CreatedBySelf));
            }
            else if (removedFile is ErroredFile)
            {
                Add(new ErroredFile(newFilePath, ((ErroredFile)removedFile).ErrorCode));
            }
        }

        public IList<SyncedFile> GetSyncedFiles(int count)
        {
            return GetFiles<SyncedFile>(count);
        }

        public IList<ErroredFile> GetErroredFiles(int count)
        {
            return GetFiles<ErroredFile>(count);
        }

        /// <summary>
        /// Only the newest entry per path counts, so a path whose latest entry is another type is
        /// left out even if an older entry matches T.
        /// </summary>
        private IList<T> GetFiles<T>(int count) where T : RecentFile
        {
            var ret = new List<T>();

            lock (recentFilesUpdate)
            {
                var seen = new HashSet<string>();
                foreach (var item in recentFiles)
                {
                    // A count of zero or less returns an empty list.
                    if (ret.Count >= count)
                    {
                        break;
                    }

                    if (!seen.Contains(item.LocalPath))
                    {
                        seen.Add(item.LocalPath);
                        if (item is T)
                        {
                            ret.Add((T)item);
                        }
                    }
                }
            }

            return new ReadOnlyCollection<T>(ret);
        }
    }
}

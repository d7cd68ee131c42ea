/*
 * Keeps the dashboard's in-memory record of checked-out files, each with its owner flag, lock id
 * and expiry. It groups that record with the other dashboard lists under one model, which loads
 * them from disk and flushes them to disk together. CICO stores entries in a DeltaDictionary keyed
 * by local path, ignoring case, so every change stays pending until Flush turns it into row
 * removals and additions in the CICO table. All CICO members serialize on one private lock object.
 * A timer drops expired entries every five minutes, and the next Flush deletes them from the
 * table; readers only ever see unexpired entries, latest expiry first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine.DeltaCollections;

namespace JalvaRa.SyncEngine.Dashboard
{
    /// <summary>
    /// Immutable record of one file's checkout. Equality compares only LocalPath and ignores case,
    /// so entries for "C:\A.txt" and "c:\a.txt" are equal whatever their expiry, owner or lock id.
    /// </summary>
    public class CheckedOutFile : IEquatable<CheckedOutFile>
    {
        public string LocalPath { get; }
        public DateTime CheckoutExpiresAtUtc { get; }
        public bool CheckedOutBySelf { get; }
        public string LockId { get; }
        /// <summary>
        /// Recomputed against the current UTC clock on every read, so an entry becomes expired
        /// without being changed: a checkout expiring at 10:00 UTC reads false at 09:59 and true at
        /// 10:01.
        /// </summary>
        public bool Expired => DateTime.UtcNow > CheckoutExpiresAtUtc;
        public CheckedOutFile(string localPath, DateTime checkoutExpiresAtUtc, bool checkedOutBySelf, string lockId)
        {
            LocalPath = localPath;
            CheckoutExpiresAtUtc = checkoutExpiresAtUtc;
            CheckedOutBySelf = checkedOutBySelf;
            LockId = lockId;
        }

        public bool Equals(CheckedOutFile other)
        {
            return this.LocalPath.Equals(other.LocalPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Stores checkout state under one lock. Expired entries stay in the dictionary, hidden from
    /// readers, until the timer or a clear call removes them.
    /// </summary>
    public class CICO
    {
        private object cicoUpdate;
        private DeltaDictionary<string, CheckedOutFile> checkedOutFiles;
        private System.Threading.Timer expiryTimer;
        internal CICO()
        {
            cicoUpdate = new object();
            checkedOutFiles = new DeltaDictionary<string, CheckedOutFile>(StringComparer.OrdinalIgnoreCase);
            // Runs first five minutes after construction and then every five minutes on a
            // thread-pool thread. It takes the same lock as the public members, and its returned
            // list is discarded.
            expiryTimer = new System.Threading.Timer((ignore) => RemoveExpiredEntires(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        internal void Flush()
        {
            lock (cicoUpdate)
            {
                Dictionary<string, CheckedOutFile> addedElements, removedElements;
                // Checkpoint empties the pending set, so each change is written once. The two
                // dictionaries never share a key, because pending entries are unique by key.
                checkedOutFiles.Checkpoint(out addedElements, out removedElements);
                // Skips opening the table when nothing has changed since the last Flush or Load.
                if (addedElements.Count == 0 && removedElements.Count == 0) return;

                using (var db = new SFDB_Table_CICO(false))
                {
                    db.Remove(removedElements.Values);
                    db.Add(addedElements.Values);
                }
            }
        }

        internal void Load()
        {
            lock (cicoUpdate)
            {
                // Clear marks every current entry pending. Entries read back below end up pending
                // and present, so the next Flush writes each loaded row as added and deletes the
                // entries that were in memory but not read back.
                checkedOutFiles.Clear();
                using (var db = new SFDB_Table_CICO(false))
                {
                    foreach (var checkedOutFile in db.GetCheckedOutFiles())
                    {
                        // Assigning through the indexer keeps the last row when the table holds
                        // the same path twice in differing case.
                        checkedOutFiles[checkedOutFile.LocalPath] = checkedOutFile; 
                    }
                }
            }
        }

        public CheckedOutFile GetCheckOutState(string localPath)
        {
            lock (cicoUpdate)
            {
                CheckedOutFile checkedOutFile;
                // Expired entries give null here even though they are still stored.
                if (checkedOutFiles.TryGetValue(localPath, out checkedOutFile) && !checkedOutFile.Expired)
                {
                    return checkedOutFile;
                }
                return null;
            }
        }
        public IList<CheckedOutFile> GetMyCheckedOutFiles(int count)
        {
            List<CheckedOutFile> result;
            lock (cicoUpdate)
            {
                // The count limit is applied to all unexpired entries before the filter to own
                // checkouts. With count 3 and the three latest-expiring checkouts held by others,
                // the result is empty even if older own checkouts exist. The inner call re-enters
                // the same lock, which Monitor allows on the same thread.
                result = GetCheckedOutFiles(count).Where(co => co.CheckedOutBySelf).ToList();
            }
            return new ReadOnlyCollection<CheckedOutFile>(result);
        }
        public IList<CheckedOutFile> GetCheckedOutFiles(int? count = null)
        {
            List<CheckedOutFile> result;
            lock (cicoUpdate)
            {
                // Sorted by expiry descending, so the longest-lasting checkout comes first. A null
                // count returns all entries; zero or a negative count returns none.
                result = checkedOutFiles.Select(kvp => kvp.Value)
                                        .Where(co => !co.Expired)
                                        .OrderByDescending(co => co.CheckoutExpiresAtUtc)
                                        .ToList();
                if (count.HasValue)
                {
                    result = result.Take(count.Value).ToList();
                }
            }
            return new ReadOnlyCollection<CheckedOutFile>(result);
        }
        public CheckedOutFile ClearCheckOutState(string localPath)
        {
            lock (cicoUpdate)
            {
                CheckedOutFile checkedOutFile;
                // Returns the removed entry even if it had expired, or null when the path is
                // unknown.
                if (checkedOutFiles.TryGetValue(localPath, out checkedOutFile))
                {
                    checkedOutFiles.Remove(localPath);
                }
                return checkedOutFile;
            }
        }

        public IList<CheckedOutFile> ClearCheckOutStateForFolder(string localFolderPath)
        {
            var result = new List<CheckedOutFile>();
            lock (cicoUpdate)
            {
                // Snapshot taken so entries can be removed from the dictionary while iterating.
                var files = checkedOutFiles.Select(kvp => kvp.Value).ToList();
                // A separator is appended so that folder "C:\Docs" matches "C:\Docs\a.txt" but not
                // "C:\Docs2\a.txt". An empty folder string makes Last throw
                // InvalidOperationException.
                if (localFolderPath.Last() != Path.DirectorySeparatorChar)
                {
                    localFolderPath += Path.DirectorySeparatorChar;
                }
                foreach (var file in files)
                {
                    // This prefix test is ordinal and case-sensitive, unlike the dictionary's key
                    // lookup.
                    if (file.LocalPath.StartsWith(localFolderPath, StringComparison.Ordinal))
                    {
                        checkedOutFiles.Remove(file.LocalPath);
                        result.Add(file);
                    }
                }
            }
            return new ReadOnlyCollection<CheckedOutFile>(result);
        }

        public CheckedOutFile SetCheckOutState(CheckedOutFile checkedOutFile)
        {
            lock (cicoUpdate)
            {
                // Replaces any entry whose path matches ignoring case, and marks it pending for
                // the next Flush.
                checkedOutFiles[checkedOutFile.LocalPath] = checkedOutFile;
            }
            return checkedOutFile;
        }

        private IList<CheckedOutFile> RemoveExpiredEntires()
        {
            List<CheckedOutFile> result;
            lock (cicoUpdate)
            {
                // Materialized before removal so the dictionary is not modified while it is being
                // enumerated.
                result = checkedOutFiles.Select(kvp => kvp.Value).Where(co => co.Expired).ToList();
                foreach (var checkedOutFile in result)
                {
                    checkedOutFiles.Remove(checkedOutFile.LocalPath);
                }
            }
            return new ReadOnlyCollection<CheckedOutFile>(result);
        }
    }
    /// <summary>
    /// Bundles the dashboard lists so they load and flush as one unit under a lock on the model
    /// itself. Both directions use the same order: recent files, errors, checkouts, notifications.
    /// </summary>
    public class DataModel
    {
        public SyncedFileList RecentFiles { get; }
        public ErroredFileList ErrorFiles { get; }
        public Progress Progress { get; } = new Progress();
        public CICO CICO { get; } = new CICO();
        public Notifications Notifications { get; } = new Notifications();

        public DataModel(System.StringComparison pathComparison)
        {
            RecentFiles = new SyncedFileList(pathComparison, this);
            ErrorFiles = new ErroredFileList(pathComparison, this);
        }
        public void LoadFromDisk()
        {
            lock (this)
            {
                RecentFiles.Load();
                ErrorFiles.Load();
                this.CICO.Load();
                Notifications.Load();
            }
        }

        public void FlushToDisk()
        {
            lock (this)
            {
                RecentFiles.Flush();
                ErrorFiles.Flush();
                this.CICO.Flush();
                Notifications.Flush();
            }
        }
    }

    static class DashboardDataExtensions
    {
        /// <summary>
        /// Wraps a comparer so it sorts in reverse. If ascending.Compare(1, 2) is -1, this comparer
        /// calls Compare(2, 1) instead and gets a positive result.
        /// </summary>
        public static IComparer<T> Descending<T>(this IComparer<T> ascending) => new DescendingComparer<T>(ascending);

        private class DescendingComparer<T> : IComparer<T>
        {
            private IComparer<T> ascending;

            public DescendingComparer(IComparer<T> ascending)
            {
                this.ascending = ascending;
            }

            public int Compare(T x, T y) => this.ascending.Compare(y, x);
        }
    }
    /// <summary>
    /// A recent-file entry that also carries a FileErrorCode.
    /// </summary>
    public class ErroredFile : RecentFile
    {
        public FileErrorCode ErrorCode { get; }

        public ErroredFile(string localPath, FileErrorCode errorCode)
            : base(localPath)
        {
            ErrorCode = errorCode;
        }
    }
}

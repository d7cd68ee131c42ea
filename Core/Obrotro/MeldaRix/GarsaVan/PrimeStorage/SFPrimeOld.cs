/*
 * Reads an older SQLite metadata database and keeps an in-memory metadata tree for one sync root.
 * SFPrimeOld opens the database file in a given folder, opens the connection on demand before each
 * query, and turns rows of its Files and Folders tables into DirectoryEntry4 values.
 * PrimeDbPersistLoader groups records from an SFPrimeDatabase by parent unique id, so a tree can
 * be rebuilt one folder at a time. PrimeStorageRoot maps absolute paths under its root onto a
 * PrimeFolder tree under one lock and marks itself as needing a flush after each accepted change.
 * Flush writes the tree through a PersistWriter and clears that mark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

using JalvaRa.Diagnostics;
using JalvaRa.SQLite;
using JalvaRa.FileSystem;
using JalvaRa.SyncEngine;

using Obrotro.MeldaRix.Services;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    /// <summary>
    /// Persists metadata information about files and folders in MeldaRix
    /// </summary>
    [Obsolete]
    internal class SFPrimeOld : IDisposable
    {
        /// <summary>
        /// Set by Attach in the constructor; Close and Dispose still check it for null.
        /// </summary>
        SQLiteDatabase _sqldb;
        string _databaseFilename;
        /// <summary>
        /// Makes Dispose idempotent: a second call does nothing.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SFPrimeOld"/> class.
        /// </summary>
        /// <exception cref="System.IO.IOException">The folder for the Prime database does not exist</exception>
        public SFPrimeOld(SyncEngineService syncEngineService, string folderPath, bool journalInMemory = false)
        {
            var tr = FunctionTrace.Enter();
            // The directory must exist before the database file name is built; the trace is exited
            // by hand before throwing because tr is not in a using block.
            if (!Directory.Exists(folderPath))
            {
                string error = string.Format("Path does not refer to an existing directory: '{0}'", folderPath);
                tr.Exit();
                throw new IOException(error);
            }
            //  create the prime file name   
            _databaseFilename = Path.Combine(folderPath, Globals.SFPrimeFilename + Globals.SFPrimeExtension);
            // With an on-disk rollback journal, the journal file path is checked against the
            // configured maximum, and a length equal to the maximum already fails. Before
            // throwing, the error is recorded in the global prime for the folder path with a
            // trailing separator appended.
            if (!journalInMemory)
            {
                string journalFilePath = Path.Combine(folderPath, Globals.SFPrimeFilename + Globals.SFPrimeExtensionRollbackJournal);
                if (journalFilePath.Length >= SyncCommon.Settings.Settings.FileSystem.MaxPathLength)
                {
                    string error = string.Format("Database rollback journal file path exceeds or equals MaxPath: '{0}'", journalFilePath);

                    SFSUtils.AddErrorToGlobalPrime(syncEngineService, folderPath + Path.DirectorySeparatorChar, FileErrorCode.PathTooLong);
                    throw new PathTooLongException(error);
                }
            }

            //  open the database
            Attach(folderPath);
            tr.Exit();
        }

        private void Close()
        {
            if (null != _sqldb)
            {
                if (_sqldb.Connection.State == ConnectionState.Open)
                {
                    _sqldb.Connection.Close();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only managed disposal releases _sqldb; when called from the finalizer, only the flag is
        /// set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && null != _sqldb)
                {
                    _sqldb.Dispose();
                }
                _disposed = true;
            }
        }

        ~SFPrimeOld()
        {
            Dispose(false);
        }

        /// <summary>
        /// Attaches to the database specified by directory
        /// </summary>
        /// <param name="folderPath">full path to the directory for prime db</param>
        private void Attach(string folderPath)
        {
            using (var tr = FunctionTrace.Enter())
            {
                try
                {
                    // The database object is created inside the scope returned by the permission
                    // manager, and that scope is disposed right after construction. Any failure is
                    // traced with the folder path and rethrown.
                    using (PermissionManagerFactory.GetPermissionManager().GuaranteeFolderPermissions(Permissions.Modify, folderPath))
                    {
                        _sqldb = new SQLiteDatabase(_databaseFilename);
                    }
                }
                catch (Exception e)
                {
                    tr.Error("Failed to open the SFPrime database for path '{0}'.", folderPath);
                    tr.Except(e);
                    tr.Exit();
                    throw;
                }

            }
        }

        /// <summary>
        /// Opens the SFPrime database.
        /// </summary>
        public void OpenDatabase()
        {
            try
            {
                // The connection is opened only when it is not already open, so repeated calls do
                // not reopen it.
                if (System.Data.ConnectionState.Open != _sqldb.Connection.State)
                {
                    _sqldb.Connection.Open();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Helper function to execute SQL query on the database
        /// </summary>
        /// <param name="sql">SQL query</param>
        /// <param name="parameters">Parameters for the query</param>
        /// <returns>Returns the result set for the query.</returns>
        private DataSet ExecuteQuery(string sql, params DbParameter[] parameters)
        {
            // Each query opens the connection on demand, and nothing in this class closes it again
            // before Dispose.
            if (System.Data.ConnectionState.Open != _sqldb.Connection.State)
            {
                OpenDatabase();
            }
            return _sqldb.ExecuteQuery(sql, parameters);
        }

        /// <summary>
        /// Selects all of the File data from the SFPrime database
        /// </summary>
        /// <returns>Returns the collection of Files from the SFPrime database.</returns>
        public IList<Tuple<DirectoryEntry4, long>> SelectFiles()
        {
            // Only ID, name, hash and size reach the entry, LocalDate is returned alongside it,
            // and RemoteDate is read but not used.
            const string sql = "SELECT ID, Filename, FileSizeBytes, Hash, LocalDate, RemoteDate FROM Files";
            var result = new List<Tuple<DirectoryEntry4, long>>();
            var fs = ExecuteQuery(sql);
            // An empty result set yields an empty list.
            if (fs.Tables.Count > 0)
            {
                foreach (DataRow fileRow in fs.Tables[0].Rows)
                {
                    result.Add(ConvertDataRowToFile(fileRow));
                }
            }
            return result;
        }

        /// <summary>
        /// Helper function to extract the file data from a result set.
        /// </summary>
        /// <param name="fileRow">The row of data from the result set.</param>
        /// <returns>Returns an instance of DirectoryEntry4 with the data from the data in the result set.</returns>
        private Tuple<DirectoryEntry4, long> ConvertDataRowToFile(DataRow fileRow)
        {
            var file = new DirectoryEntry4();

            file.Type = "file";
            // The as cast yields null for DBNull or non-string values instead of throwing.
            file.ID = fileRow["ID"] as string;
            file.FileName = fileRow["FileName"] as string;
            file.Hash = fileRow["Hash"] as string;
            // Convert.ToInt64 throws for a DBNull value, so every row needs FileSizeBytes and
            // LocalDate.
            file.SizeBytes = Convert.ToInt64(fileRow["FileSizeBytes"]);

            var localDate = Convert.ToInt64(fileRow["LocalDate"]);

            return Tuple.Create(file, localDate);
        }

        /// <summary>
        /// Helper function to extract the folder data from a result set.
        /// </summary>
        /// <param name="folderRow">The row of data from the result set.</param>
        /// <returns>Returns an instance of DirectoryEntry4 with the data from the data in the result set.</returns>
        private DirectoryEntry4 ConvertDataRowToFolder(DataRow folderRow)
        {
            return new DirectoryEntry4
            {
                Type = "folder",
                ID = folderRow["ID"] as string,
                FileName = folderRow["FileName"] as string,
                ProgenyEditDateUtcTicks = Convert.ToInt64(folderRow["ProgenyEditDate"])
            };
        }

        /// <summary>
        /// Selects all of the Folder data from the SFPrime database
        /// </summary>
        /// <returns>Returns the collection of Folders from the SFPrime database.</returns>
        public IList<DirectoryEntry4> SelectFolders()
        {
            // Of the selected columns, only ID, FileName and ProgenyEditDate are copied into each
            // folder entry, and ProgenyEditDate must not be DBNull.
            const string sql = "SELECT ID, FileName, LocalDate, RemoteDate, ProgenyEditDate, FileCount FROM Folders";
            var result = new List<DirectoryEntry4>();
            var fs = ExecuteQuery(sql);
            if (fs.Tables.Count > 0)
            {
                foreach (DataRow fileRow in fs.Tables[0].Rows)
                {
                    result.Add(ConvertDataRowToFolder(fileRow));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// a object that reads the info from a db
    /// </summary>
    internal class PrimeDbPersistLoader : PersistLoader
    {
        // keys are parentUids 
        Dictionary<ulong, List<SFPrimeFile>> files = new Dictionary<ulong, List<SFPrimeFile>>();
        /// <summary>
        /// Folders grouped by parent unique id, built the same way as files.
        /// </summary>
        Dictionary<ulong, List<SFPrimeFolder>> folders = new Dictionary<ulong, List<SFPrimeFolder>>();
        public PrimeDbPersistLoader(SFPrimeDatabase db)
        {
            // Both tables are read in full by the constructor, so SelectFiles and SelectFolders
            // never go back to the database.
            Load(db.SelectAllFiles(), files);
            Load(db.SelectAllFolders(), folders);
        }
        void Load<T>(IEnumerable<T> source, Dictionary<ulong, List<T>> dest) where T: SfPrimeFileSystemEntry
        {
            foreach (var item in source)
            {
                List<T> children;
                // Entries without a parent unique id are not indexed and can never be returned by
                // Select.
                if (item.ParentUniqueId.HasValue )
                {
                    if (!dest.TryGetValue(item.ParentUniqueId.Value, out children))
                    {
                        children = new List<T>();
                        dest.Add(item.ParentUniqueId.Value, children);
                    }

                    children.Add(item);
                }
            }
        }
        /// <summary>
        /// An unknown parent gives a new empty list that is not stored, while a known parent gives
        /// the loader's own list, so a caller that modifies it changes later results.
        /// </summary>
        IList<T> Select<T>(ulong parentUID, Dictionary<ulong, List<T>> dict)
        {
            List<T> children;
            if (!dict.TryGetValue(parentUID, out children))
            {
                children = new List<T>();
            }
            return children;
        }
        public  IList<SFPrimeFile> SelectFiles(ulong parentUID)
        {
            return Select(parentUID, files);
        }

        public IList<SFPrimeFolder> SelectFolders(ulong parentUID)
        {
            return Select(parentUID, folders);
        }
    }

    /// <summary>
    /// Holds the metadata tree for one sync root, identified by _rootUid, and tracks whether it
    /// still has to be written out.
    /// </summary>
    internal class PrimeStorageRoot
    {
        private string _path;
        /// <summary>
        /// Set by ChangeRootPath and cleared only by Flush, after the writer has received the new
        /// path.
        /// </summary>
        private bool _pathChanged;
        /// <summary>
        /// Identifies this root to the writer, to DeleteFromRoot and in flush-state events.
        /// </summary>
        private readonly ulong _rootUid;
        private readonly object _locker = new object();
        private readonly PrimeFolder _root = new PrimeFolder();

        /// <summary>
        /// Raised from the NeedToFlush setter, which every caller here runs inside _locker, so
        /// handlers run while the lock is held.
        /// </summary>
        public EventHandler<PrimeFlushStateArgs> FlushStateChanged;

        private bool _needToFlush;
        public bool NeedToFlush
        {
            get { return _needToFlush; }
            private set
            {
                // Only transitions raise the event, so further changes while already marked raise
                // nothing.
                if (_needToFlush == value)
                {
                    return;
                }

                _needToFlush = value;
                OnFlushStateChanged(new PrimeFlushStateArgs { RootUid = _rootUid, FlushExpected = _needToFlush });
            }
        }

        public PrimeStorageRoot(string path, ulong rootUid)
        {
            _path = SanitizeAbsolutePath(path);
            _pathChanged = false;
            _rootUid = rootUid;
        }

        private string SanitizeAbsolutePath(string absolutePath)
        {
            return SFSUtils.NormalizeStringToComposed(Path.GetFullPath(absolutePath))
                .TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Splits an absolute path into the parent path relative to the SyncRoot and the entry name<br/>
        /// * "/tmp/syncRoot/foo/myFile" -> "foo", "myFile"
        /// </summary>
        private bool TryMakeRelativePathToParent(string absolutePath, out string relativePathToParent, out string fileOrFolderName)
        {
            fileOrFolderName = null;
            relativePathToParent = null;

            string relativePath;
            if (!TryMakeRelativePath(absolutePath, out relativePath))
                return false;

            // Splits at the last separator: "foo/bar/myFile" gives "foo/bar" and "myFile", and a
            // single segment gets "" as its parent, which is the root folder.
            var idx = relativePath.LastIndexOf(Path.DirectorySeparatorChar);
            if (idx == -1)
            {
                fileOrFolderName = relativePath;
                relativePathToParent = "";
            }
            else
            {
                fileOrFolderName = relativePath.Substring(idx + 1);
                relativePathToParent = relativePath.Substring(0, idx);
            }

            return true;
        }

        /// <summary>
        /// Converts an absolute path into a path relative to the SyncRoot<br/>
        /// * "/tmp/syncRoot/foo/myFile" -> "foo/myFile"
        /// </summary>
        private bool TryMakeRelativePath(string absolutePath, out string relativePath)
        {
            // There is no catch here, so exceptions from Path.GetFullPath for invalid paths reach
            // the caller.
            absolutePath = SanitizeAbsolutePath(absolutePath);

            // With root "/tmp/syncRoot", the input "/tmp/syncRootX" is rejected because the
            // character after the prefix is not a separator.
            if (!absolutePath.StartsWith(_path, Globals.FileSystemStringComparison)
                || (absolutePath.Length > _path.Length && absolutePath[_path.Length] != Path.DirectorySeparatorChar))
            {
                relativePath = null;
                return false;
            }

            relativePath = absolutePath.Length > _path.Length
                ? absolutePath.Substring(_path.Length + 1)
                : "";

            return true;
        }

        private PrimeFolder GetFolderByAbsolutePath(string absolutePath, bool createIfNotExists)
        {
            string relativePath;
            return TryMakeRelativePath(absolutePath, out relativePath)
                ? _root.GetFolderByRelativePath(relativePath, createIfNotExists)
                : null;
        }

        private PrimeFolder GetParentByAbsolutePath(string absolutePath, out string fileOrFolderName, bool createIfNotExists)
        {
            string relativePath;
            return TryMakeRelativePathToParent(absolutePath, out relativePath, out fileOrFolderName)
                ? _root.GetFolderByRelativePath(relativePath, createIfNotExists)
                : null;
        }

        /// <summary>
        /// Return an entry with specified fileOrFolderPath
        /// </summary>
        /// <typeparam name="Prime">A subclass of <see cref="SfPrimeFileSystemEntry"/></typeparam>
        /// <param name="fileOrFolderPath">An absolute path to the file or a folder</param>
        /// <returns>An entry with specified path or <c>null</c> if such entry is not found</returns>
        public Prime Select<Prime>(string fileOrFolderPath) where Prime : SfPrimeFileSystemEntry
        {
            lock (_locker)
            {        
                string name;
                var parent = GetParentByAbsolutePath(fileOrFolderPath, out name, false);

                // A missing parent, a missing name or an entry of another type all give null, the
                // last through the as cast.
                return parent?.Select(name) as Prime;
            }
        }

        /// <summary>
        /// Return all children of the specified folder
        /// </summary>
        /// <param name="parentFolderPath">An absolute path of the parent folder</param>
        /// <returns>Collection of entries in the folder</returns>
        public IList<SfPrimeFileSystemEntry> SelectChildren(string parentFolderPath)
        {
            lock (_locker)
            {
                var parent = GetFolderByAbsolutePath(parentFolderPath, createIfNotExists: false);

                // An unknown folder gives a new empty list rather than null.
                return parent != null
                    ? parent.SelectAll()
                    : new List<SfPrimeFileSystemEntry>();
            }
        }

        private void UpdateOrInsert(string fileOrFolderPath, SfPrimeFileSystemEntry prime)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                lock (_locker)
                {
                    string name;
                    // This lookup passes createIfNotExists as true, whereas Select,
                    // SelectChildren, Delete and Rename pass false.
                    var parent = GetParentByAbsolutePath(fileOrFolderPath, out name, true);
                    // A null parent, for example for a path outside the root, is logged and
                    // ignored without setting NeedToFlush.
                    if (parent == null)
                    {
                        tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) Parent not found {fileOrFolderPath}");
                        return;
                    }

                    // The last path segment must equal the entry's own FileName under the
                    // file-system comparison; for example, ".../foo/a.txt" with a prime named
                    // "b.txt" is logged as an error and nothing is stored.
                    if (!string.Equals(name, prime.FileName, Globals.FileSystemStringComparison))
                    {
                        tr.Error($"PSR({GetHashCode()}) For path '{fileOrFolderPath}' attempted to insert entry with Name '{name}' to the prime with Name '{prime.FileName}', ignoring");
                        return;
                    }

                    parent.UpdateOrInsert(name, prime);

                    tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) {prime} {fileOrFolderPath} ({name})");
                    // Every stored change sets the flag; only the first one after a flush raises
                    // FlushStateChanged.
                    NeedToFlush = true;
                }
            }
        }

        public void UpdateOrInsertFile(string filePath, DirectoryEntry4 remoteFile, long localLastWriteOverride)
        {
            var fileOrFolderPath = new SFPrimeFile(remoteFile, localLastWriteOverride);
            UpdateOrInsert(filePath, fileOrFolderPath);
        }

        public void UpdateOrInsertFolder(string folderPath, DirectoryInfo localFolder, DirectoryEntry4 remoteFolder)
        {
            // The folder's local timestamp is taken from the directory's creation time, not its
            // last write time.
            var localLastModTimeUtcTicks = localFolder.CreationTimeUtc.Ticks;
            var prime = new SFPrimeFolder(remoteFolder, localLastModTimeUtcTicks);

            UpdateOrInsert(folderPath, prime);
        }

        public void UpdateOrInsert(DirectoryEntry4 de, string fileOrFolderPath, long localLastWriteTimeUtcTicks)
        {

            // The type is matched case-insensitively through ToLower; for folders,
            // localLastWriteTimeUtcTicks is ignored and the timestamp is read from the directory
            // on disk, and any other type throws ArgumentException.
            if (de.Type.ToLower() == "file")
            {
                UpdateOrInsertFile(fileOrFolderPath, de, localLastWriteTimeUtcTicks);
                return;
            }
            else if (de.Type.ToLower() == "folder")
            {
                UpdateOrInsertFolder(fileOrFolderPath, new DirectoryInfo(fileOrFolderPath), de);
                return;
            }

            throw new ArgumentException(string.Format("Unexpected item type: {0}.type '{1}')", "de", de.Type));
        }

        public void Delete(string fileOrFolderPath)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                lock (_locker)
                {
                    string name;
                    var parent = GetParentByAbsolutePath(fileOrFolderPath, out name, false);
                    if (parent == null)
                    {
                        tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) Parent not found {fileOrFolderPath}");
                        return;
                    }

                    // NeedToFlush is set whenever the parent is found, whatever the result of the
                    // removal.
                    parent.Remove(name);

                    tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) {fileOrFolderPath} {name}");
                    NeedToFlush = true;
                }
            }
        }

        public void Rename(string oldFileOrFolderPath, string newName)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                lock (_locker)
                {
                    string name;
                    var parent = GetParentByAbsolutePath(oldFileOrFolderPath, out name, false);
                    if (parent == null)
                    {
                        tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) Parent not found {oldFileOrFolderPath}");
                        return;
                    }

                    parent.Rename(name, newName);

                    tr.Log(FunctionTraceLevel.Info, $"PSR({GetHashCode()}) {oldFileOrFolderPath} {name} {newName}");
                    NeedToFlush = true;
                }
            }
        }

        /// <summary>
        /// Loading starts at _rootUid and does not touch NeedToFlush, so a freshly loaded tree is
        /// not marked for flushing.
        /// </summary>
        public void Load(PersistLoader loader)
        {
            lock (_locker)
            {
                _root.Load(loader, _rootUid);
            }
        }

        public void Flush(PersistWriter writer, CancellationToken cancellationToken)
        {
            lock (_locker)
            {
                // A changed root path is written before the tree, so the writer has the current
                // location for _rootUid.
                if (_pathChanged) 
                {
                    writer.SetRootPath(_rootUid, _path);
                    _pathChanged = false;
                }
                _root.Write(writer, _rootUid, cancellationToken);
                // The flag is cleared only after Write returns; if Write throws, it stays set.
                NeedToFlush = false;
            }
        }

        public void DeleteFromRoot(SFPrimeDatabase db)
        {
            lock(_locker)
            {
                // Removes this root's records from the database by uid and clears the flag, so the
                // tree is no longer reported as waiting for a flush.
                db.DeleteFolder(_rootUid);
                NeedToFlush = false;
            }
        }

        public SFPrimeFolder FakeRootPrime()
        {
            // Builds a folder prime from an empty DirectoryEntry4 with timestamp 0, whose FileName
            // is the full root path rather than a single name.
            return new SFPrimeFolder(new DirectoryEntry4(), 0) { FileName = _path };
        }

        public void ChangeRootPath(string newPath)
        {
            // The new path is normalized before comparing, so "/r/a/" and "/r/a" count as equal
            // and leave _pathChanged unset. NeedToFlush is not set here, so the new path is
            // written by the next Flush call.
            newPath = SanitizeAbsolutePath(newPath);

            lock (_locker)
            {
                if (!_path.Equals(newPath, Globals.FileSystemStringComparison))
                {
                    _path = newPath;
                    _pathChanged = true;
                }
            }
        }

        private void OnFlushStateChanged(PrimeFlushStateArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            var handler = FlushStateChanged;
            handler?.Invoke(this, e);
        }
    }

}

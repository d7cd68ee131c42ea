/*
 * StorageFile tracks one item that may exist in up to three places: a remote directory entry
 * (DirectoryEntry4), the local file system (LocalFSInfo) and a prime folder or file. The static
 * factory methods build an instance from whichever side is seen first, and the Add overloads merge
 * the other sides in later, keeping the first non-empty parent id. The three Exists checks report
 * which sides are filled, and NormalizeNameForMeldaRix renames a local-only item on disk to a
 * normalized name that is not already taken. A lock-guarded counter lets a folder count down its
 * child updates after SetPendingChildUpdates sets it.
 */
using System.IO;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan
{
    using Obrotro.MeldaRix.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class StorageFile : StorageFileLocal
    {
        /// <summary>
        /// Holds String.Empty, not null, when no remote entry is known, because the Add methods
        /// test the parent id against String.Empty to decide whether to fill it.
        /// </summary>
        public String MeldarixFileId { get; private set; }
        public string MeldarixParentId { get; private set; }

        /// <summary>
        /// A non-null value is what marks the item as existing remotely, for MeldaRixStorageExists
        /// and ToString.
        /// </summary>
        public DirectoryEntry4 MeldaRixDirEnt  { get; private set;}
        public StorageFile Parent { get; set; }

        private Object childUpdateLock = new Object();
        /// <summary>
        /// Guarded by childUpdateLock; SetPendingChildUpdates sets it and ChildUpdateCompleted
        /// counts it down.
        /// </summary>
        private int childUpdatesRemaining;

        /// <summary>
        /// Builds a folder known locally and in prime storage; meldaRixDirEnt may be null, in which
        /// case both ids become String.Empty and the remote side stays absent.
        /// </summary>
        public static StorageFile FolderRemoteLocalPrime(string localFullPath, DirectoryInfo localDirInfo, DirectoryEntry4 meldaRixDirEnt, SFPrimeFolder primeFolder)
        {
            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = meldaRixDirEnt == null ? String.Empty : meldaRixDirEnt.ID,
                MeldarixParentId = meldaRixDirEnt == null ? String.Empty : meldaRixDirEnt.ParentID,
                MeldaRixDirEnt = meldaRixDirEnt,
                LocalFSInfo = localDirInfo,
                PrimeFolder = primeFolder,
                PrimeFile = null,
                Prime = primeFolder,
                IsFolder = true
            };
        }


        /// <summary>
        /// Builds an item known only remotely. IsFolder compares the entry's Type in lower case
        /// with "folder", so "Folder" gives true; a null entry gives a non-folder with empty ids.
        /// </summary>
        public static StorageFile ItemRemote(string localFullPath, DirectoryEntry4 meldaRixDirEnt)
        {
            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = meldaRixDirEnt == null ? String.Empty : meldaRixDirEnt.ID,
                MeldarixParentId = meldaRixDirEnt == null ? String.Empty : meldaRixDirEnt.ParentID,
                MeldaRixDirEnt = meldaRixDirEnt,
                LocalFSInfo = null,
                PrimeFolder = null,
                PrimeFile = null,
                Prime = null,
                IsFolder = (meldaRixDirEnt != null && meldaRixDirEnt.Type.ToLower() == "folder")
            };
        }
        /// <summary>
        /// Builds a local folder with no remote id yet; the caller supplies the remote parent id.
        /// </summary>
        public static StorageFile FolderLocal(string localFullPath, string meldaRixParentId, DirectoryInfo localDirInfo)
        {
            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = String.Empty,
                MeldarixParentId = meldaRixParentId,
                MeldaRixDirEnt = null,
                LocalFSInfo = localDirInfo,
                PrimeFolder = null,
                PrimeFile = null,
                Prime = null,
                IsFolder = true
            };
        }

        public static StorageFile FileLocal(string localFullPath, string meldaRixParentId, FileInfo localFileInfo)
        {

            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = String.Empty,
                MeldarixParentId = meldaRixParentId,
                MeldaRixDirEnt = null,
                LocalFSInfo = localFileInfo,
                PrimeFolder = null,
                PrimeFile = null,
                Prime = null,
                IsFolder = false
            };
        }

        /// <summary>
        /// Prime-only folder: both PrimeFolder and Prime are set, so PrimeStorageExists returns
        /// true.
        /// </summary>
        public static StorageFile FolderPrime(string localFullPath, string meldaRixParentId, SFPrimeFolder primeFolder)
        {
            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = String.Empty,
                MeldarixParentId = meldaRixParentId,
                MeldaRixDirEnt = null,
                LocalFSInfo = null,
                PrimeFolder = primeFolder,
                PrimeFile = null,
                Prime = primeFolder,
                IsFolder = true
            };
        }

        public static StorageFile FilePrime(string localFullPath, string meldaRixParentId, SFPrimeFile primeFile)
        {

            return new StorageFile
            {
                LocalFullPath = localFullPath,
                MeldarixFileId = String.Empty,
                MeldarixParentId = meldaRixParentId,
                MeldaRixDirEnt = null,
                LocalFSInfo = null,
                PrimeFolder = null,
                PrimeFile = primeFile,
                Prime = primeFile,
                IsFolder = false
            };
        }

        #region Add
        /// <summary>
        /// The entry must not be null, since its ID is always read. The parent id is kept if
        /// already set, while the id and entry are always overwritten.
        /// </summary>
        public void Add(DirectoryEntry4 meldaRixDirEnt)
        {
            if (this.MeldarixParentId == String.Empty) this.MeldarixParentId = meldaRixDirEnt.ParentID;
            this.MeldarixFileId = meldaRixDirEnt.ID;
            this.MeldaRixDirEnt = meldaRixDirEnt;
        }
        /// <summary>
        /// LocalFullPath is replaced only when LocalFileNamesEqual reports the names as different,
        /// so an item whose name already matches keeps its current path.
        /// </summary>
        public void Add(string meldaRixParentId, DirectoryInfo localDirInfo)
        {
            if (this.MeldarixParentId == String.Empty) this.MeldarixParentId = meldaRixParentId;
            if (!SFSUtils.LocalFileNamesEqual(Name, localDirInfo.Name)) //Use current name, because the sanitization will happen before the upload - so the sanitized name can differ from the current dirEntry name
                LocalFullPath = localDirInfo.FullName;
            this.LocalFSInfo = localDirInfo;
        }
        public void Add(string meldaRixParentId, FileInfo localFileInfo)
        {
            if (this.MeldarixParentId == String.Empty) this.MeldarixParentId = meldaRixParentId;
            if (!SFSUtils.LocalFileNamesEqual(Name, localFileInfo.Name)) //Use current name, because the sanitization will happen before the upload - so the sanitized name can differ from the current dirEntry name
                // on file there is no / at the end, on folder there is /. Normalize by removing it. 
                LocalFullPath = localFileInfo.FullName.TrimEnd(Path.DirectorySeparatorChar);

            // Rebuilt from LocalFullPath rather than taken from localFileInfo, so it points at
            // whichever path was kept.
            this.LocalFSInfo = new FileInfo(LocalFullPath);
        }

        /// <summary>
        /// LocalFullPath is filled only if still empty; any earlier prime folder is replaced, and
        /// Prime is set to match.
        /// </summary>
        public void Add(string localFullPath, string meldaRixParentId, SFPrimeFolder primeFolder)
        {
            if (this.MeldarixParentId == String.Empty) this.MeldarixParentId = meldaRixParentId;
            if (this.LocalFullPath == String.Empty) this.LocalFullPath = localFullPath;
            this.PrimeFolder = primeFolder;
            this.Prime = primeFolder;
        }
        public void Add(string localFullPath, string meldaRixParentId, SFPrimeFile primeFile)
        {
            if (this.MeldarixParentId == String.Empty) this.MeldarixParentId = meldaRixParentId;
            if (this.LocalFullPath == String.Empty) this.LocalFullPath = localFullPath;
            this.PrimeFile = primeFile;
            this.Prime = primeFile;
        }
        #endregion

        public bool MeldaRixStorageExists()
        {
            return (MeldaRixDirEnt != null);
        }
        public bool LocalStorageExists()
        {
            return (LocalFSInfo != null);
        }

        /// <summary>
        /// True when either a prime file or a prime folder has been attached.
        /// </summary>
        public bool PrimeStorageExists()
        {
            return (PrimeFile != null || PrimeFolder != null);
        }

        /// <summary>
        /// Returns false only when a rename is attempted and fails; it returns true when the item
        /// is not local-only or when its name is already normalized.
        /// </summary>
        public bool NormalizeNameForMeldaRix()
        {
            var trc = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            bool retval = true;
            if (LocalStorageExists() && !MeldaRixStorageExists() && !PrimeStorageExists())
            {
                // Not safe to attempt a rename if a Meldarix/Prime object already exists (because that would involve a remote operation, which we want to avoid)
                // When this method is called, Shares and Personal folders have been processed already (if exist, will have already matched on Name)

                // Normalize the name, if it needs changing
                string normalizedName = SFSUtils.FormatForFileSystem(Name);
                // Keeps the base name so each numbered attempt appends to it rather than to the
                // last attempt: "a" becomes "a2", then "a3", not "a23".
                string normalizedAndRandomizedName = normalizedName;

                // Ordinal comparison, so any difference, including case, triggers a rename.
                if (!normalizedName.Equals(this.Name, StringComparison.Ordinal))
                {
                    // The parent directory is the full path cut at its last separator, for example
                    // C:\x\y.txt gives C:\x.
                    string parentDir = LocalFSInfo.FullName.Remove(this.LocalFSInfo.FullName.LastIndexOf(Path.DirectorySeparatorChar));

                    if (IsFolder)
                    {
                        trc.Log(FunctionTraceLevel.Info, "Folder '{0}' needs to be normalized prior to upload", this.LocalFSInfo.FullName);

                        // Incase current or new name is already in use, add a number to the name
                        uint i = 2;
                        // The normalized name itself is tried first; while it exists, numbers
                        // starting at 2 are appended to the base name.
                        while (Directory.Exists(Path.Combine(parentDir, normalizedName)))
                            normalizedName = String.Format("{0}{1}", normalizedAndRandomizedName, (i++).ToString());
                        try
                        {
                            string newName = Path.Combine(parentDir, normalizedName);
                            ((DirectoryInfo)this.LocalFSInfo).MoveTo(newName);
                            this.LocalFSInfo = new DirectoryInfo(newName);
                            // The stored path is trimmed of any trailing separator and passed
                            // through NormalizeStringToComposed, matching the form used for name
                            // comparisons elsewhere.
                            LocalFullPath = SFSUtils.NormalizeStringToComposed(this.LocalFSInfo.FullName.TrimEnd(Path.DirectorySeparatorChar));
                            trc.Log(FunctionTraceLevel.Info, "Folder has been successfully normalized to new name '{0}'", normalizedName);
                        }
                        catch
                        {
                            trc.Error("Unable to normalize folder to new name '{0}'; skipping", normalizedName);
                            retval = false;
                        }
                    }
                    else
                    {
                        trc.Log(FunctionTraceLevel.Info, "File '{0}' needs to be normalized prior to upload", this.LocalFSInfo.FullName);

                        // Incase current or new name is already in use, add a number to the name
                        uint i = 2;
                        // For files the number goes before the extension: if "report.txt" exists,
                        // the names tried are "report2.txt", then "report3.txt", and so on.
                        while (File.Exists(Path.Combine(parentDir, normalizedName)))
                            normalizedName = String.Format("{0}{1}{2}", Path.GetFileNameWithoutExtension(normalizedAndRandomizedName), (i++).ToString(), Path.GetExtension(normalizedAndRandomizedName));
                        try
                        {
                            string newName = Path.Combine(parentDir, normalizedName);
                            ((FileInfo)this.LocalFSInfo).MoveTo(newName);
                            this.LocalFSInfo = new FileInfo(newName);
                            LocalFullPath = SFSUtils.NormalizeStringToComposed(this.LocalFSInfo.FullName.TrimEnd(Path.DirectorySeparatorChar));
                            trc.Log(FunctionTraceLevel.Info, "File has been successfully normalized to new name '{0}'", normalizedName);
                        }
                        catch
                        {
                            trc.Error("Unable to normalize file to new name '{0}'; skipping", normalizedName);
                            retval = false;
                        }
                    }
                }
            }

            // Reached on every path, because both catch blocks swallow their exceptions.
            trc.Exit();
            return (retval);
        }

        public override string ToString()
        {
            // Reports the name plus which of the remote, local and prime sides exist, for example
            // StorageFile{Name: 'a', Remote:False, Local:True, Prime:False}.
            return String.Format("StorageFile{{Name: '{0}', Remote:{1}, Local:{2}, Prime:{3}}}", 
                this.Name,
                this.MeldaRixStorageExists(),
                this.LocalStorageExists(),
                this.PrimeStorageExists());
        }

        public void SetPendingChildUpdates(int childUpdateCount)
        {
            // Overwrites any count still pending rather than adding to it.
            lock (childUpdateLock)
            {
                childUpdatesRemaining = childUpdateCount;
            }
        }

        /// <summary>
        /// Returns the count left after this call, so 0 tells the caller the last child has
        /// finished.
        /// </summary>
        public int ChildUpdateCompleted()
        {
            lock(childUpdateLock)
            {
                childUpdatesRemaining--;
                // A call beyond the set count throws. The counter has already been decremented, so
                // it stays negative and later calls throw as well.
                if (childUpdatesRemaining < 0)
                {
                    throw new Exception($"Unexpected child update for {this}");
                }
                return childUpdatesRemaining;
            }
        }
    }
}

/*
 * Adapts the merge classes to StorageFile items. Each MergeChildren turns a parent storage item
 * into the merger's folder description, merges its children, and converts every merged child back
 * into a storage item whose path is the parent's LocalFullPath joined with the child's name.
 * StorageFileMerger covers local, prime and remote sources through Merger and orders its output so
 * that items missing a side come before matched ones, with folders before files.
 * StorageFileLocalMerger does the same for local and prime data only, through LocalMerger, listing
 * folders before files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.MeldaRix.GarsaVan.Merge.Base;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;

namespace Obrotro.MeldaRix.GarsaVan.Merge
{
    internal class StorageFileMerger : IMerger<StorageFile>
    {
        readonly Merger _merger;

        public StorageFileMerger(APIHelper api, PrimeStorageRoot primeStorageRoot)
        {
            _merger = new Merger(api, primeStorageRoot);
        }

        public List<StorageFile> MergeChildren(StorageFile parent)
        {
            var parentFolder = StorageFileToFolder(parent);
            var result = _merger.MergeChildren(parentFolder);
            // The capacity is exact, because every merged folder and file yields one entry, so the
            // four groups below add up to Files.Count + Folders.Count.
            var list = new List<StorageFile>(result.Files.Count + result.Folders.Count);

            //put all of the files with no source, or no remote counterpart at the top of their chain
            list.AddRange(
                result.Folders.Where(f => f.NoLocalOrNoRemote()).ToList()
                    .Select(f => FolderToStorageFile(parent.LocalFullPath, parent.MeldarixFileId, f)));
            // Each Where pair splits a list into two disjoint groups, so every child appears
            // exactly once, and within a group the merger's order is kept.
            list.AddRange(
                result.Folders.Where(f => !f.NoLocalOrNoRemote()).ToList()
                    .Select(f => FolderToStorageFile(parent.LocalFullPath, parent.MeldarixFileId, f)));
            list.AddRange(
                result.Files.Where(f => f.NoLocalOrNoRemote()).ToList()
                    .Select(f => FileToStorageFile(parent.LocalFullPath, parent.MeldarixFileId, f)));
            list.AddRange(
                result.Files.Where(f => !f.NoLocalOrNoRemote()).ToList()
                    .Select(f => FileToStorageFile(parent.LocalFullPath, parent.MeldarixFileId, f)));

            return list;
        }

        /// <summary>
        /// Each view is set only if its storage reports that it exists and the backing object is
        /// non-null, and a parent whose local info is not a DirectoryInfo gets no LocalCurrent. A
        /// single prime folder supplies both previous histories, each built with the parent's local
        /// path.
        /// </summary>
        private Merge.Folders.Merged StorageFileToFolder(StorageFile parent)
        {
            var folder = new Merge.Folders.Merged();
            if (parent.MeldaRixStorageExists() && parent.MeldaRixDirEnt != null)
                folder.RemoteCurrent = new Merge.Folders.Remote.Folder(parent.MeldaRixDirEnt);
            if (parent.LocalStorageExists() && parent.LocalFSInfo is DirectoryInfo) 
                folder.LocalCurrent = new Merge.Folders.Local.Folder((DirectoryInfo)parent.LocalFSInfo);
            if (parent.PrimeStorageExists() && parent.PrimeFolder != null)
            {
                folder.LocalPrevious = Merge.Folders.Local.History.WithPath(parent.PrimeFolder, null, parent.LocalFullPath);
                folder.RemotePrevious = Merge.Folders.Remote.History.WithPath(parent.PrimeFolder, null, parent.LocalFullPath);
            }

            return folder;
        }


        private StorageFile FileToStorageFile(string parentAbsPath, string parentSfId, Merge.Files.Merged file)
        {
            // The prime record may come from either history; the local one is taken when both
            // exist.
            var sfFile = file.RemoteCurrent?.SfFile;
            var primeFile = file.LocalPrevious?.PrimeFile ?? file.RemotePrevious?.PrimeFile;
            var localFile = file.LocalCurrent?.FileInfo;

            Func<string, string> fileAbsPath = (name) => Path.Combine(parentAbsPath, name);

            // The first source present creates the item, in the order remote, prime, local, and
            // later sources are added to it. For example, a child with only a local FileInfo named
            // a.txt under parent path P becomes FileLocal(Path.Combine(P, a.txt), parentSfId,
            // info). With no source at all, the result is null.
            StorageFile storage = null;
            if (sfFile != null)
                storage = StorageFile.ItemRemote(fileAbsPath(sfFile.FileName), sfFile);
            if (primeFile != null)
            {
                if (storage == null) storage = StorageFile.FilePrime(fileAbsPath(primeFile.FileName), parentSfId, primeFile);
                else storage.Add(fileAbsPath(primeFile.FileName), parentSfId, primeFile);
            }
            if (localFile != null)
            {
                if (storage == null) storage = StorageFile.FileLocal(fileAbsPath(localFile.Name), parentSfId, localFile);
                else storage.Add(parentSfId, localFile);
            }

            return storage;
        }

        private StorageFile FolderToStorageFile(string parentAbsPath, string parentSfId, Merge.Folders.Merged folder)
        {
            var sfFolder = folder.RemoteCurrent?.SfFolder;
            var primeFolder = folder.LocalPrevious?.PrimeFolder ?? folder.RemotePrevious?.PrimeFolder;
            var localInfo = folder.LocalCurrent?.DirectoryInfo;

            Func<string, string> fileAbsPath = (name) => Path.Combine(parentAbsPath, name);

            // Same order as for files: the remote item first, then the prime folder (local history
            // preferred), then the local directory; a null result means no source had the folder.
            StorageFile storage = null;
            if (sfFolder != null)
                storage = StorageFile.ItemRemote(fileAbsPath(sfFolder.FileName), sfFolder);
            if (primeFolder != null)
            {
                if (storage == null) storage = StorageFile.FolderPrime(fileAbsPath(primeFolder.FileName), parentSfId, primeFolder);
                else storage.Add(fileAbsPath(primeFolder.FileName), parentSfId, primeFolder);
            }
            if (localInfo != null)
            {
                if (storage == null) storage = StorageFile.FolderLocal(fileAbsPath(localInfo.Name), parentSfId, localInfo);
                else storage.Add(parentSfId, localInfo);
            }

            return storage;
        }
    }

    internal class StorageFileLocalMerger : IMerger<StorageFileLocal>
    {
        readonly LocalMerger _merger;

        public StorageFileLocalMerger(PrimeStorageRoot primeStorageRoot)
        {
            _merger = new LocalMerger(primeStorageRoot);
        }

        /// <summary>
        /// Unlike StorageFileMerger, there is no matched/unmatched grouping: folders come first,
        /// then files, each in merger order.
        /// </summary>
        public List<StorageFileLocal> MergeChildren(StorageFileLocal parent)
        {
            var parentFolder = StorageFileToFolder(parent);
            var result = _merger.MergeChildren(parentFolder);
            var list = new List<StorageFileLocal>(result.Files.Count + result.Folders.Count);

            list.AddRange(result.Folders.Select(f => FolderToStorageFile(parent.LocalFullPath, f)));
            list.AddRange(result.Files.Select(f => FileToStorageFile(parent.LocalFullPath, f)));

            return list;
        }

        /// <summary>
        /// Only type and null checks are made here, not the Exists checks used by
        /// StorageFileMerger, and Previous is built from the prime folder and the parent path.
        /// </summary>
        private Merge.Folders.Local.Merged StorageFileToFolder(StorageFileLocal parent)
        {
            var folder = new Merge.Folders.Local.Merged();
            if (parent.LocalFSInfo is DirectoryInfo) folder.Current = new Merge.Folders.Local.Folder((DirectoryInfo)parent.LocalFSInfo);
            if (parent.PrimeFolder != null) folder.Previous = Merge.Folders.Local.History.WithPath(parent.PrimeFolder, null, parent.LocalFullPath);

            return folder;
        }


        /// <summary>
        /// Either value may be null when the child exists only on disk or only in history, and both
        /// go to the StorageFileLocal constructor together with the parent path.
        /// </summary>
        private StorageFileLocal FileToStorageFile(string parentAbsPath, Merge.Files.Local.Merged file)
        {
            var primeFile = file.Previous?.PrimeFile;
            var localFile = file.Current?.FileInfo;

            return new StorageFileLocal(parentAbsPath, localFile, primeFile);
        }

        private StorageFileLocal FolderToStorageFile(string parentAbsPath, Merge.Folders.Local.Merged folder)
        {
            var primeFolder = folder.Previous?.PrimeFolder;
            var localInfo = folder.Current?.DirectoryInfo;

            return new StorageFileLocal(parentAbsPath, localInfo, primeFolder);
        }
    }

}

/*
 * Caches remote folder listings per parent ID. The first request for a parent's child files or
 * child folders fetches its directory through APIHelper, splits the entries by type and stores
 * both lists, so a later request for the other kind is answered from the cache. Keys are matched
 * with the comparer passed to the constructor. Cached lists are returned as they are, so changes a
 * caller makes to them show up in later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.MeldaRix.GarsaVan.Merge.Files.Remote;
using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote;
using Obrotro.MeldaRix.Services;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    internal class RemoteGetter : IRemoteGetter
    {
        public RemoteGetter(APIHelper api, IEqualityComparer<string> remoteIDcomparer)
        {
            this.api = api;
            this.parentIDsToChildFiles = new Dictionary<string, List<File>>(remoteIDcomparer);
            this.parentIDsToChildFolders = new Dictionary<string, List<Folder>>(remoteIDcomparer);
        }

        public IList<File> GetChildFiles(Folder? parent)
        {
            // A null parent yields a fresh empty list that is not cached.
            if (!parent.HasValue)
                return new List<File>();

            string parentID = parent.Value.SfFolder.ID;

            List<File> children;
            if (!parentIDsToChildFiles.TryGetValue(parentID, out children))
            {
                // FetchChildren fills both dictionaries for this parent, so the indexer below
                // finds the entry; if the fetch throws, nothing is cached and the next call
                // retries.
                FetchChildren(parentID);
                children = this.parentIDsToChildFiles[parentID];
            }
            return children;
        }

        public IList<Folder> GetChildFolders(Folder? parent)
        {
            if (!parent.HasValue)
                return new List<Folder>();

            string parentID = parent.Value.SfFolder.ID;

            List<Folder> children;
            if (!parentIDsToChildFolders.TryGetValue(parentID, out children))
            {
                FetchChildren(parentID);
                children = this.parentIDsToChildFolders[parentID];
            }
            return children;
        }

        private void FetchChildren(string parentFolderID)
        {
            DirectoryEntry4[] children = null;
            api.Invoke(() => { children = api.API.GetDirectory(parentFolderID, false, false); }, true);

            if (!api.Success)
            {
                const string Desc = "Failed to get folder {0} children: {1}";
                throw new Exception(string.Format(Desc, parentFolderID, api.Result));
            }

            List<DirectoryEntry4> remoteFiles;
            List<DirectoryEntry4> remoteFolders;
            // The first entry returned by GetDirectory is left out of both lists.
            this.Split(children.Skip(1), out remoteFiles, out remoteFolders);
            this.parentIDsToChildFiles[parentFolderID] = remoteFiles.Select(f => new File(f)).ToList();
            this.parentIDsToChildFolders[parentFolderID] = remoteFolders.Select(f => new Folder(f)).ToList();
        }
        private void Split(IEnumerable<DirectoryEntry4> remoteChildren, out List<DirectoryEntry4> files, out List<DirectoryEntry4> folders)
        {
            files = new List<DirectoryEntry4>();
            folders = new List<DirectoryEntry4>();
            foreach (DirectoryEntry4 child in remoteChildren)
            {
                // Types are matched case-insensitively via ToLower; entries that are neither files
                // nor folders are dropped.
                switch (child.Type.ToLower())
                {
                    case "file": files.Add(child); break;
                    case "folder": folders.Add(child); break;
                    default: break;
                }
            }
        }

        private APIHelper api;
        private Dictionary<string, List<File>> parentIDsToChildFiles; // these are mutable on purpose!
        private Dictionary<string, List<Folder>> parentIDsToChildFolders; // these are mutable on purpose!
    }
}

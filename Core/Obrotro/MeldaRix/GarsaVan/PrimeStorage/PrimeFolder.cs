/*
 * Holds one node of an in-memory tree of file and folder entries and keeps it in step with a
 * persistence store. Each node maps names to entries and maps folder names to child nodes, using
 * the file system string comparer. Load fills the tree recursively from a stored parent uid.
 * UpdateOrInsert, Remove and Rename edit the maps, mark entries dirty or queue persisted ones for
 * deletion. Write then saves new and dirty entries, deletes the queued ones, and recurses into
 * child nodes, so a parent always has its uid before its children are written.
 */
using Obrotro.MeldaRix.GarsaVan.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    internal class PrimeFolder
    {
        private readonly Dictionary<String, SfPrimeFileSystemEntry> _primeEntries = new Dictionary<String, SfPrimeFileSystemEntry>(Globals.FileSystemStringComparer);
        private readonly Dictionary<String, PrimeFolder> _childFolders = new Dictionary<String, PrimeFolder>(Globals.FileSystemStringComparer);
        /// <summary>
        /// Only entries that already have a Uid land here. Write deletes them from the store and
        /// then clears the list.
        /// </summary>
        private readonly List<SfPrimeFileSystemEntry> _removed = new List<SfPrimeFileSystemEntry>();

        /// <summary>
        ///     Tries to find the folder specified by relativePath subtree, this folder node is relative to this folder node.
        /// </summary>
        /// <param name="relativePath">The relative path from the current folder node to the target path.</param>
        /// <param name="createIfNotExists">true to create the folders that does not exist, false to return null if any folder in the relativePath does not exists.</param>
        /// <returns>The matching PrimeFolder, or null.</returns>
        public PrimeFolder GetFolderByRelativePath(String relativePath, Boolean createIfNotExists)
        {
            // An empty path ends the recursion, so "" resolves to this node itself.
            if (relativePath.Length == 0)
                return this;

            // With '\' as separator, "a\b\c" gives currentName "a" and recurses with "b\c". A path
            // using another separator is treated as a single name.
            var index = relativePath.IndexOf(Path.DirectorySeparatorChar);
            String currentName = index == -1 ? relativePath : relativePath.Substring(0, index);

            PrimeFolder subFolder = null;
            if (_childFolders.ContainsKey(currentName))
            {
                subFolder = _childFolders[currentName];
            }
            else if (createIfNotExists)
            {
                // This creates only a tree node, not an entry in _primeEntries. Write skips child
                // nodes without a matching entry.
                subFolder = new PrimeFolder();
                _childFolders.Add(currentName, subFolder);
            }

            if (subFolder != null)
            {
                if (index == -1)
                {
                    return subFolder;
                }

                var desired = relativePath.Substring(index + 1);
                return subFolder.GetFolderByRelativePath(desired, createIfNotExists);
            }

            // Reached when a segment is missing and createIfNotExists is false.
            return null;
        }

        public SfPrimeFileSystemEntry Select(String name)
        {
            if (!_primeEntries.ContainsKey(name))
                return null;

            return _primeEntries[name];
        }

        public IList<SfPrimeFileSystemEntry> SelectAll()
        {
            // Returns a snapshot list, so callers can change this folder while iterating over it.
            return _primeEntries.Values.ToList();
        }
        
        public void UpdateOrInsert(String name, SfPrimeFileSystemEntry prime)
        {
            // Replacing an existing name carries over its Uid and parent, so Write updates the
            // stored row rather than inserting a new one. A new name has no Uid, so NeedsCreate
            // makes Write insert it.
            if (_primeEntries.ContainsKey(name))
            {
                var existing = _primeEntries[name];
                prime.Uid = existing.Uid;
                prime.ParentUniqueId = existing.ParentUniqueId;
                prime.NeedsUpdate = true;
            }

            // An existing child node is kept, so updating a folder entry does not discard its
            // loaded subtree.
            if (prime is SFPrimeFolder && !_childFolders.TryGetValue(name, out var _))
            {
                _childFolders.Add(name, new PrimeFolder());
            }            
            
            _primeEntries[name] = prime;
        }

        public void Remove(String name)
        {
            if (_primeEntries.ContainsKey(name))
            {
                var prime = _primeEntries[name];
                // Entries never written have no Uid and nothing to delete in the store, so they
                // are simply dropped.
                if (prime.Uid != null)
                {
                    _removed.Add(prime);
                }
            }

            // Both maps are cleared, so a folder's subtree goes with it. Removing an absent name
            // does nothing.
            _primeEntries.Remove(name);
            _childFolders.Remove(name);
        }

        public void Rename(String oldName, String newName)
        {
            if (_primeEntries.TryGetValue(oldName, out var renamedFile))
            {
                // The old key is removed before Remove(newName). If the comparer treats the names
                // as equal, for example "Doc" to "doc" when case is ignored, the renamed entry is
                // then not queued for deletion. Any other entry already at newName is still
                // queued.
                _primeEntries.Remove(oldName);
                Remove(newName);
                renamedFile.FileName = newName;
                renamedFile.NeedsUpdate = true;
                _primeEntries[newName] = renamedFile;
            }

            // The child node is re-keyed so the folder keeps its subtree under the new name.
            if (_childFolders.TryGetValue(oldName, out var renamedFolder))
            {
                _childFolders.Remove(oldName);
                _childFolders[newName] = renamedFolder;
            }            
        }

        public void Load(PersistLoader db, UInt64 uid)
        {
            // Both queries select rows by parent uid. Each folder row is loaded depth-first using
            // its own Uid, which loaded rows are assumed to carry.
            var primeFiles = db.SelectFiles(uid);
            var primeFolders = db.SelectFolders(uid);

            foreach (var pf in primeFiles)
                _primeEntries[pf.FileName] = pf;

            foreach (var pf in primeFolders)
            {
                _primeEntries[pf.FileName] = pf;
                var folder = new PrimeFolder();
                folder.Load(db, pf.Uid.Value);
                _childFolders[pf.FileName] = folder;
            }
        }

        public void Write(PersistWriter db, UInt64 uid, CancellationToken cancellationToken)
        {
            // Works from a snapshot of the dirty entries. On cancellation it returns at once;
            // unsaved entries stay dirty and _removed is not cleared, so a later Write resumes
            // that work.
            foreach (var kvp in _primeEntries.Where(pf => pf.Value.NeedsCreate || pf.Value.NeedsUpdate).ToList())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // The parent link is set to this folder's uid before saving, which matters for
                // newly created entries.
                kvp.Value.ParentUniqueId = uid;
                var persisted = db.UpdateOrInsert(kvp.Value);
                // Storing the returned Uid turns NeedsCreate off and gives a new folder the uid
                // its children will use below.
                kvp.Value.Uid = persisted.Uid;
                kvp.Value.NeedsUpdate = false;
            }

            foreach (var pf in _removed)
            {
                if (pf is SFPrimeFile)
                    db.DeleteFile(pf.Uid.Value);

                if (pf is SFPrimeFolder)
                    db.DeleteFolder(pf.Uid.Value);
            }

            // Cleared only after all deletions were issued, so they are not sent twice.
            _removed.Clear();

            foreach (var kvpFolder in _childFolders)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                SfPrimeFileSystemEntry folder;
                // Child folders are written after the loop above, so each folder entry already has
                // a Uid here.
                if (_primeEntries.TryGetValue(kvpFolder.Key, out folder))
                {
                    kvpFolder.Value.Write(db, folder.Uid.Value,cancellationToken);
                }
            }
        }
    }
}

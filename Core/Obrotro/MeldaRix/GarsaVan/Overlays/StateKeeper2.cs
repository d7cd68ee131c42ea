/*
 * Tracks overlay values for paths under one root directory as a tree of Folder nodes and reports
 * changes to an IOverlayNotifier. StateKeeper2 turns absolute paths into root-relative ones and
 * runs each tree operation under one lock. When a change reaches the top of the tree, it notifies
 * the root's own entry after the lock is released. Each Folder stores the overlay of each direct
 * child and a count of children per overlay value, and its own overlay is the highest counted
 * value among them. Set and Remove walk down one segment per level and stop propagating at the
 * first ancestor whose overlay does not change.
 */
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.Overlays
{
    internal class StateKeeper2 : Overlays
    {
        /// <summary>
        /// The tree for everything below path; a change to this node's own overlay is reported
        /// through NotifyRootOverlayChange.
        /// </summary>
        private Folder root;
        /// <summary>
        /// Guards every read and write of root, while notifications for the root are sent outside
        /// it.
        /// </summary>
        private object locker;
        /// <summary>
        /// The root directory as a full, composed-normalized path with no trailing separator;
        /// relative paths are computed against it, and renaming the root replaces it.
        /// </summary>
        private string path;
        private IOverlayNotifier notifier;

        public StateKeeper2(string path, IOverlayNotifier notifier, Overlay? rootFolderOverlay)
        {
            // The root is normalized the same way as incoming paths so that the prefix comparison
            // in TryMakeRelativePath matches even when the input has a trailing separator or is
            // relative.
            this.path = SanitizeAbsolutePath(path);
            this.notifier = notifier;
            root = new Folder(this.path, notifier, rootFolderOverlay);
            locker = new object();
        }

        private static string SanitizeAbsolutePath(string absolutePath)
        {
            // Example: "/data/sync/" becomes "/data/sync" on a platform whose separator is '/';
            // composed normalization turns decomposed and precomposed spellings of a name into the
            // same string.
            return SFSUtils.NormalizeStringToComposed(Path.GetFullPath(absolutePath))
                .TrimEnd(Path.DirectorySeparatorChar);
        }

        private bool TryMakeRelativePath(string absolutePath, out string relativePath)
        {
            try
            {
                absolutePath = SanitizeAbsolutePath(absolutePath);

                // The separator check rejects a sibling that shares the prefix: with path "/r/a",
                // the input "/r/ab" starts with it, but index 4 holds 'b', so it is outside;
                // "/r/a/x/y" yields "x/y", and "/r/a" itself yields "".
                if (!absolutePath.StartsWith(path, Globals.FileSystemStringComparison)
                    || (absolutePath.Length > path.Length && absolutePath[path.Length] != Path.DirectorySeparatorChar))
                {
                    relativePath = null;
                    return false;
                }
                else if (absolutePath.Length > path.Length)
                {
                    relativePath = absolutePath.Substring(path.Length + 1);
                }
                else
                    relativePath = "";
            }
            catch (Exception)
            {
                // Issues with invalid paths
                relativePath = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null only for paths outside the root or paths that cannot be parsed; inside the
        /// root, an unknown path reads as Overlay.None.
        /// </summary>
        public Overlay? Get(string absPath)
        {
            string relPath;
            if (!TryMakeRelativePath(absPath, out relPath))
                return null;

            lock (locker)
            {
                return root.GetOverlay(relPath) ?? Overlay.None;
            }
        }

        /// <summary>
        /// The result is a fresh copy made under the lock, so callers can use it without holding
        /// locker; paths outside the root give an empty dictionary.
        /// </summary>
        public IDictionary<string, Overlay> GetChildren(string absPath)
        {
            string relPath;
            if (!TryMakeRelativePath(absPath, out relPath))
                return new Dictionary<string, Overlay>();

            lock (locker)
            {
                return root.GetChildOverlays(relPath);
            }
        }

        public void Set(string absPath, Overlay overlay)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                string relPath;
                if (!TryMakeRelativePath(absPath, out relPath))
                    return;

                tr.Log($"Set {overlay} {relPath}");

                OverlayChange? changeEvent = null;
                // Because None is removed instead of stored, Get still reads such a path as None
                // through its null fallback.
                lock (locker)
                {
                    // In the case of 'none' overlays we wipe the entry from the state-keeper to save
                    // us some storage space and processing
                    if (overlay == Overlay.None)
                        changeEvent = root.Remove(relPath);
                    else
                        changeEvent = root.SetOverlay(relPath, overlay);
                }

                // Apply this outside of the main lock so that we don't end up with dependencies on other direct
                // OS calls.
                if (changeEvent != null)
                    NotifyRootOverlayChange(changeEvent.Value);
            }
        }

        public void Remove(string absPath)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                string relPath;
                if (!TryMakeRelativePath(absPath, out relPath))
                    return;

                tr.Log($"Remove {relPath}");

                OverlayChange? changeEvent = null;
                lock (locker)
                {
                    changeEvent = root.Remove(relPath);
                }

                // Apply this outside of the main lock so that we don't end up with dependencies on other direct
                // OS calls.
                if (changeEvent != null)
                    NotifyRootOverlayChange(changeEvent.Value);
            }
        }

        public void Rename(string oldAbsPath, string newName)
        {
            using (FunctionTrace tr = FunctionTrace.Enter())
            {
                string relPath;
                if (!TryMakeRelativePath(oldAbsPath, out relPath))
                    return;

                tr.Log($"Rename {newName} {oldAbsPath}");

                lock (locker)
                {
                    // The tree is renamed first; for the root itself (relPath ""), Folder.Rename
                    // rewrites the root node's absPath, and path is then replaced so later
                    // conversions use the new location.
                    root.Rename(relPath, newName);

                    // Special case where we're renaming the root...
                    if (relPath.Length == 0)
                    {
                        // Example: renaming "/r/a" to "b" sets path to "/r/b".
                        var newPath = Path.Combine(Path.GetDirectoryName(oldAbsPath), newName);
                        path = SanitizeAbsolutePath(newPath);
                    }
                }
            }
        }

        private void NotifyRootOverlayChange(OverlayChange change)
        {
            // The root is reported as a child of its parent directory; a null overlay, meaning no
            // counted child overlay, is sent as Overlay.None.
            notifier.OverlayChange(Path.GetDirectoryName(path), Path.GetFileName(path), change.New ?? Overlay.None);
        }
    }

    /// <summary>
    /// One directory level of the overlay tree, holding per-child overlays, per-value counts and
    /// subtrees for folders that have been descended into.
    /// </summary>
    internal class Folder
    {
        private string absPath;
        private IOverlayNotifier notifier;

        /// <summary>
        /// This folder's aggregate overlay, which is null when no counted child overlay exists; the
        /// parent stores the same value for this folder in its childOverlays.
        /// </summary>
        private Overlay? folderOverlay;
        /// <summary>
        /// Direct children per overlay value, indexed by the enum's integer value; values of 3 and
        /// above are stored in childOverlays but never counted, so they never become an aggregate.
        /// </summary>
        private int[] childOverlayCount;

        /// <summary>
        /// A name can be in both maps: childOverlays then holds the overlay of that subfolder.
        /// </summary>
        private Dictionary<string, Folder> childFolders;
        private Dictionary<string, Overlay> childOverlays;

        public Folder(string absPath, IOverlayNotifier notifier, Overlay? folderOverlay)
        {
            childOverlayCount = new int[3];

            // Both maps use the file-system comparer, so name matching follows the same rule as
            // the root prefix check.
            childFolders = new Dictionary<string, Folder>(Globals.FileSystemStringComparer);
            childOverlays = new Dictionary<string, Overlay>(Globals.FileSystemStringComparer);

            this.absPath = absPath;
            this.notifier = notifier;
            this.folderOverlay = folderOverlay;
        }

        /// <summary>
        /// Returns true when relPath is the last segment. Example: "a/b/c" gives childName "a",
        /// remainder "b/c" and false, while "c" gives "c", null and true.
        /// </summary>
        private static bool Segment(string relPath, out string childName, out string remainder)
        {
            int idx = relPath.IndexOf(Path.DirectorySeparatorChar);
            if (idx == -1)
            {
                remainder = null;
                childName = relPath;
                return true;
            }

            remainder = relPath.Substring(idx + 1);
            childName = relPath.Substring(0, idx);
            return false;
        }

        public OverlayChange? SetOverlay(string relPath, Overlay overlay)
        {
            string childName;
            string remainder;
            bool isFile = Segment(relPath, out childName, out remainder);

            OverlayChange? changeEvent = null;

            // For the last segment, the change is measured against the stored child overlay; an
            // equal value produces no change, and nothing further happens.
            if (isFile)
            {
                Overlay curOverlay;
                if (!childOverlays.TryGetValue(childName, out curOverlay))
                {
                    changeEvent = new OverlayChange { New = overlay };
                }
                else if (curOverlay != overlay)
                {
                    changeEvent = new OverlayChange { Old = curOverlay, New = overlay };
                }

                Folder curFolder;
                // An existing subtree with this name gets its aggregate overwritten directly while
                // its counts stay unchanged, so the next change below it recomputes the aggregate
                // from those counts.
                if (childFolders.TryGetValue(childName, out curFolder))
                    curFolder.folderOverlay = overlay;
            }
            else
            {
                Folder child;
                if (!childFolders.TryGetValue(childName, out child))
                {
                    // A new subtree starts with the overlay already stored for its name, so the
                    // Old value of its first change matches what this level already counts.
                    Overlay fileOverlay;
                    bool fileExists = childOverlays.TryGetValue(childName, out fileOverlay);

                    child = new Folder(
                        Path.Combine(absPath, childName),
                        notifier,
                        fileExists ? fileOverlay : (Overlay?)null);

                    childFolders[childName] = child;
                }

                // The subfolder returns a change only when its own aggregate changed, and this
                // level treats that as the child's overlay change.
                changeEvent = child.SetOverlay(remainder, overlay);
            }

            if (changeEvent != null)
            {
                // The child entry is updated and notified before this folder's counts, so each
                // level the change reaches sends one notification, and the return value carries
                // this folder's own change upward.
                UpdateChildOverlay(childName, changeEvent.Value);
                return UpdateOwnOverlay(changeEvent.Value);
            }

            return null;
        }

        /// <summary>
        /// A null New removes the child entry; the notifier always receives a value, with null sent
        /// as Overlay.None.
        /// </summary>
        private void UpdateChildOverlay(string childName, OverlayChange childChange)
        {
            if (childChange.New != null)
                childOverlays[childName] = childChange.New.Value;
            else
                childOverlays.Remove(childName);

            notifier.OverlayChange(absPath, childName, childChange.New ?? Overlay.None);
        }

        /// <summary>
        /// Example: counts [0,2,1] with Old=2 and New=1 become [0,3,0]; the scan from the top index
        /// finds index 1, so the aggregate becomes (Overlay)1. All-zero counts give null. A change
        /// is returned only if the aggregate differs from folderOverlay.
        /// </summary>
        private OverlayChange? UpdateOwnOverlay(OverlayChange childChange)
        {
            if (childChange.Old != null && (int)childChange.Old.Value < childOverlayCount.Length)
                --childOverlayCount[(int)childChange.Old.Value];

            if (childChange.New != null && (int)childChange.New.Value < childOverlayCount.Length)
                ++childOverlayCount[(int)childChange.New.Value];

            Overlay? newOverlay = null;
            for (int i = childOverlayCount.Length - 1; i >= 0; --i)
            {
                if (childOverlayCount[i] > 0)
                {
                    newOverlay = (Overlay)i;
                    break;
                }
            }

            if (folderOverlay != newOverlay)
            { 
                var res = new OverlayChange { Old = folderOverlay, New = newOverlay };
                folderOverlay = newOverlay;
                return res;
            }

            return null;
        }

        /// <summary>
        /// An empty path returns this folder's aggregate; a name missing at any level yields null,
        /// which StateKeeper2 turns into Overlay.None.
        /// </summary>
        public Overlay? GetOverlay(string relPath)
        {
            if (relPath.Length == 0)
                return folderOverlay;

            string child, remainder;
            if (Segment(relPath, out child, out remainder))
            {
                Overlay res;
                if (childOverlays.TryGetValue(child, out res))
                    return res;
            }
            else
            {
                Folder res;
                if (childFolders.TryGetValue(child, out res))
                    return res.GetOverlay(remainder);
            }

            return null;
        }

        /// <summary>
        /// For a last segment, the children come from the subfolder of that name; a name with an
        /// overlay but no subtree yields an empty dictionary. Every result is a new dictionary.
        /// </summary>
        public IDictionary<string, Overlay> GetChildOverlays(string relPath)
        {
            if (relPath.Length == 0)
                return new Dictionary<string, Overlay>(childOverlays);

            string child, remainder;
            bool isFile = Segment(relPath, out child, out remainder);

            Folder subFolder;
            if (!childFolders.TryGetValue(child, out subFolder))
                return new Dictionary<string, Overlay>(0);

            if (isFile)
                return new Dictionary<string, Overlay>(subFolder.childOverlays);
            else
                return subFolder.GetChildOverlays(remainder);
        }

        public OverlayChange? Remove(string relPath)
        {
            string child, remainder;
            bool isFile = Segment(relPath, out child, out remainder);

            OverlayChange? changeEvent = null;

            if (isFile)
            {
                // The whole subtree is dropped even when no overlay is recorded for the name, and
                // no notifications are sent for entries inside it.
                childFolders.Remove(child);

                Overlay oldOverlay;
                // A change with only Old set makes UpdateChildOverlay delete the entry and
                // UpdateOwnOverlay decrement its count, which can in turn change this folder's
                // aggregate.
                if (childOverlays.TryGetValue(child, out oldOverlay))
                    changeEvent = new OverlayChange { Old = oldOverlay, };
            }
            else
            {
                Folder folder;
                if (childFolders.TryGetValue(child, out folder))
                    changeEvent = folder.Remove(remainder);
            }

            if (changeEvent != null)
            {
                UpdateChildOverlay(child, changeEvent.Value);
                return UpdateOwnOverlay(changeEvent.Value);
            }

            return null;
        }

        /// <summary>
        /// Renaming changes keys and paths only, sends no notifications, and leaves counts as they
        /// were except when an existing target entry is overwritten.
        /// </summary>
        public void Rename(string oldRelPath, string newChildName)
        {
            if (oldRelPath.Length == 0)
            {
                // An empty path renames this folder itself, giving it the sibling path with
                // newChildName; its descendants follow through SetAbsPath.
                SetAbsPath(Path.Combine(Path.GetDirectoryName(absPath), newChildName));
                return;
            }

            string childName, remainder;
            if (Segment(oldRelPath, out childName, out remainder))
            {
                Overlay overlay;
                if (childOverlays.TryGetValue(childName, out overlay))
                {
                    childOverlays.Remove(childName);
                    // An existing entry under newChildName is overwritten and its count dropped.
                    // The moved overlay value keeps its count.
                    Overlay replaced;
                    if (childOverlays.TryGetValue(newChildName, out replaced) && (int)replaced < childOverlayCount.Length)
                        --childOverlayCount[(int)replaced];
                    childOverlays[newChildName] = overlay;
                }

                Folder folder;
                if (childFolders.TryGetValue(childName, out folder))
                {
                    childFolders.Remove(childName);
                    childFolders[newChildName] = folder;
                    // The renamed folder's absPath and those of its descendants are recomputed.
                    folder.SetAbsPath(Path.Combine(absPath, newChildName));
                }
            }
            else
            {
                // Intermediate levels are only walked, never created, so a missing folder makes
                // the rename do nothing.
                Folder child;
                if (childFolders.TryGetValue(childName, out child))
                    child.Rename(remainder, newChildName);
            }
        }

        /// <summary>
        /// Rebuilds absPath recursively for the whole subtree, because each node passes its own
        /// full path to the notifier.
        /// </summary>
        private void SetAbsPath(string newAbsPath)
        {
            absPath = newAbsPath;
            foreach (var pair in childFolders)
                pair.Value.SetAbsPath(Path.Combine(newAbsPath, pair.Key));
        }
    }
}

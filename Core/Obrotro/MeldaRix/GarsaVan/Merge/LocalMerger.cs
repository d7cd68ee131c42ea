/*
 * Merges the children of one folder using only the local side. For a parent, it fetches the
 * current child files and folders through the local getter and the previously recorded ones
 * through the history getter, then hands each pair to a file merger and a folder merger. The
 * public constructor wires default path settings, getters and a content hasher; the internal one
 * lets these be supplied. Results come back as a LocalMergeResult holding the two merged lists.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Merge.Adapters;
using Obrotro.MeldaRix.GarsaVan.Merge.Files.Local;
using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;

namespace Obrotro.MeldaRix.GarsaVan.Merge
{
    internal class LocalMerger
    {
        private ILocalGetter localGetter;
        private IHistoryGetter historyGetter;
        private Files.Local.Merger fileMerger;
        private Folders.Local.Merger folderMerger;

        /// <summary>
        /// The folder merger receives the same getters used here, while the file merger gets the
        /// content hasher instead.
        /// </summary>
        internal LocalMerger(IFileSystemPathSettings fsSettings, ILocalGetter localGetter, IHistoryGetter historyGetter, IFileContentHasher contentHasher)
        {
            this.localGetter = localGetter;
            this.historyGetter = historyGetter;

            this.fileMerger = new Files.Local.Merger(fsSettings, contentHasher);
            this.folderMerger = new Folders.Local.Merger(fsSettings, localGetter, historyGetter);
        }

        private LocalMerger(IFileSystemPathSettings fsSettings, PrimeStorageRoot primeStorageRoot)
            : this(fsSettings, new LocalGetter(fsSettings), new HistoryGetter(primeStorageRoot), new FileContentHasher())
        { }

        public LocalMerger(PrimeStorageRoot primeStorageRoot)
            : this(new FileSystemPathSettings(), primeStorageRoot)
        { }

        /// <summary>
        /// Merges the contents of a folder.
        /// </summary>
        public LocalMergeResult MergeChildren(Folders.Local.Merged parent)
        {
            // Files are merged before folders; the two merges are independent, and each reads the
            // parent's Current and Previous on its own.
            return new LocalMergeResult
            {
                Files = MergeFiles(parent),
                Folders = MergeFolders(parent)
            };
        }

        /// <summary>
        /// Merges files from a folder.
        /// </summary>
        private List<Files.Local.Merged> MergeFiles(Folders.Local.Merged parent)
        {
            var local = localGetter.GetChildFiles(parent.Current);
            var prevLocal = historyGetter.GetChildFiles(parent.Previous);
            return fileMerger.Merge(local, prevLocal);
        }

        /// <summary>
        /// Merges folders from a specified folder.
        /// </summary>
        private List<Folders.Local.Merged> MergeFolders(Folders.Local.Merged parent)
        {
            var local = localGetter.GetChildFolders(parent.Current);
            var prevLocal = historyGetter.GetChildFolders(parent.Previous);
            return folderMerger.Merge(local, prevLocal);
        }

    }

    /// <summary>
    /// Plain container for one MergeChildren call: the merged child files and the merged child
    /// folders.
    /// </summary>
    internal class LocalMergeResult
    {
        public System.Collections.Generic.IList<Merge.Files.Local.Merged> Files;
        public System.Collections.Generic.IList<Merge.Folders.Local.Merged> Folders;
    }

}

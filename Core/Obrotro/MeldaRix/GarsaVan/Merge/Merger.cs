/*
 * Merges the children of one folder across local and remote views. For a parent described by
 * Folders.Merged, it gathers four child lists for each kind: current local from the local getter,
 * current remote from the remote getter, and previous local and previous remote both from the
 * history getter. It gives these to the file merger and the folder merger, and the two merged
 * lists are returned together in a MergeResult. The public constructor builds default settings and
 * getters from an APIHelper and a prime storage root; the internal one accepts them as arguments.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Merge.Adapters;
using Obrotro.MeldaRix.GarsaVan.Merge.Files;
using Obrotro.MeldaRix.GarsaVan.Merge.Files.Local;
using Obrotro.MeldaRix.GarsaVan.Merge.Files.Remote;
using Obrotro.MeldaRix.GarsaVan.Merge.Folders;
using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local;
using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;

namespace Obrotro.MeldaRix.GarsaVan.Merge
{
    /// <summary>
    /// Merges two views of the MeldaRix hierarchy, matching files and folders that 
    /// correspond with each other.
    /// </summary>
    internal class Merger
    {
        private ILocalGetter localGetter;
        private IHistoryGetter historyGetter;
        private IRemoteGetter remoteGetter;
        private Files.Merger fileMerger;
        private Folders.Merger folderMerger;

        /// <summary>
        /// Only fsSettings and the hasher go to the file merger, while the folder merger also gets
        /// the local and history getters; the remote getter is not passed to either merger.
        /// </summary>
        internal Merger(
            IFileSystemPathSettings fsSettings,
            ILocalGetter localGetter,
            IHistoryGetter historyGetter,
            IRemoteGetter remoteGetter,
            IFileContentHasher contentHasher
            )
        {
            this.localGetter = localGetter;
            this.historyGetter = historyGetter;
            this.remoteGetter = remoteGetter;

            this.fileMerger = new Files.Merger(fsSettings, contentHasher);
            this.folderMerger = new Folders.Merger(fsSettings, localGetter, historyGetter);
        }

        /// <summary>
        /// Wires the default getters; remote items are looked up through the API and compared with
        /// MeldaRixIDComparer.Comparer.
        /// </summary>
        private Merger(APIHelper api, IFileSystemPathSettings fsSettings, PrimeStorageRoot primeStorageRoot) 
            : this(fsSettings, new LocalGetter(fsSettings), new HistoryGetter(primeStorageRoot), new RemoteGetter(api, MeldaRixIDComparer.Comparer), new FileContentHasher())
        { }

        public Merger(APIHelper api, PrimeStorageRoot primeStorageRoot) 
            : this(api, new FileSystemPathSettings(), primeStorageRoot)
        { }

        /// <summary>
        /// Merges the contents of a folder.
        /// </summary>
        public MergeResult MergeChildren(Folders.Merged parent)
        {
            return new MergeResult
            {
                Files = MergeFiles(parent),
                Folders = MergeFolders(parent)
            };
        }

        /// <summary>
        /// Merges files from a folder.
        /// </summary> 
        private List<Merge.Files.Merged> MergeFiles(Folders.Merged parent)
        {
            // Each getter receives a parent field that may be null, for example RemoteCurrent for
            // a folder that exists only locally. The previous-state lists for both sides are read
            // through the one historyGetter from the two separate history entries.
            var prevLocal = historyGetter.GetChildFiles(parent.LocalPrevious);
            var local = localGetter.GetChildFiles(parent.LocalCurrent);

            var prevRemote = historyGetter.GetChildFiles(parent.RemotePrevious);
            var remote = remoteGetter.GetChildFiles(parent.RemoteCurrent);

            return fileMerger.Merge(local, prevLocal, remote, prevRemote);
        }

        /// <summary>
        /// Merges folders from a specified folder.
        /// </summary>
        private List<Merge.Folders.Merged> MergeFolders(Folders.Merged parent)
        {
            var prevLocal = historyGetter.GetChildFolders(parent.LocalPrevious);
            var local = localGetter.GetChildFolders(parent.LocalCurrent);

            var prevRemote = historyGetter.GetChildFolders(parent.RemotePrevious);
            var remote = remoteGetter.GetChildFolders(parent.RemoteCurrent);

            return folderMerger.Merge(local, prevLocal, remote, prevRemote);
        }

    }

    /// <summary>
    /// Result of one Merger.MergeChildren call, shaped like LocalMergeResult but with entries that
    /// carry both sides.
    /// </summary>
    internal class MergeResult
    {
        public System.Collections.Generic.IList<Merge.Files.Merged> Files;
        public System.Collections.Generic.IList<Merge.Folders.Merged> Folders;
    }

}

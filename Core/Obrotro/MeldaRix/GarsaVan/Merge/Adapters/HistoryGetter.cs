using System.Collections.Generic;
using System.Linq;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    /// <summary>
    /// Lists a folder's children as they were at the last sync, from the job's prime tree. Local
    /// and remote histories come from the same records.
    /// </summary>
    internal class HistoryGetter : IHistoryGetter
    {
        private readonly PrimeStorageRoot _primeStorageRoot;

        public HistoryGetter(PrimeStorageRoot primeStorageRoot)
        {
            _primeStorageRoot = primeStorageRoot;
        }

        private IEnumerable<T> Children<T>(string parentPath) where T : SfPrimeFileSystemEntry
        {
            return parentPath == null
                ? Enumerable.Empty<T>()
                : _primeStorageRoot.SelectChildren(parentPath).OfType<T>();
        }

        public IList<Files.Local.History> GetChildFiles(Folders.Local.History? parent)
        {
            return Children<SFPrimeFile>(parent?.FullPath).Select(f => new Files.Local.History(f, null)).ToList();
        }

        public IList<Files.Remote.History> GetChildFiles(Folders.Remote.History? parent)
        {
            return Children<SFPrimeFile>(parent?.FullPath).Select(f => new Files.Remote.History(f, null)).ToList();
        }

        public IList<Folders.Local.History> GetChildFolders(Folders.Local.History? parent)
        {
            var parentPath = parent?.FullPath;
            return Children<SFPrimeFolder>(parentPath).Select(f => Folders.Local.History.WithParentPath(f, null, parentPath)).ToList();
        }

        public IList<Folders.Remote.History> GetChildFolders(Folders.Remote.History? parent)
        {
            var parentPath = parent?.FullPath;
            return Children<SFPrimeFolder>(parentPath).Select(f => Folders.Remote.History.WithParentPath(f, null, parentPath)).ToList();
        }
    }
}

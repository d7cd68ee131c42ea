using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    /// <summary>
    /// Lists a local folder's child files and subfolders from disk, afresh on every call.
    /// </summary>
    internal class LocalGetter : ILocalGetter
    {
        private readonly IFileSystemPathSettings _fsSettings;

        public LocalGetter(IFileSystemPathSettings fsSettings)
        {
            _fsSettings = fsSettings;
        }

        public IList<Files.Local.File> GetChildFiles(Folders.Local.Folder? parent)
        {
            if (!parent.HasValue)
                return new List<Files.Local.File>();

            return parent.Value.DirectoryInfo.GetFiles().Select(f => new Files.Local.File(f)).ToList();
        }

        public IList<Folders.Local.Folder> GetChildFolders(Folders.Local.Folder? parent)
        {
            if (!parent.HasValue)
                return new List<Folders.Local.Folder>();

            return parent.Value.DirectoryInfo.GetDirectories().Select(d => new Folders.Local.Folder(d)).ToList();
        }
    }
}

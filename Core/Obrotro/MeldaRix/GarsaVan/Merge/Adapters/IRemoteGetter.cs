/*
 * Lists the child files and folders of a remote folder, given a nullable parent.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    interface IRemoteGetter
    {
        IList<Files.Remote.File> GetChildFiles(Folders.Remote.Folder? parent);
        IList<Folders.Remote.Folder> GetChildFolders(Folders.Remote.Folder? parent);
    }
}

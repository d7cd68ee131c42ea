/*
 * Lists the child files and folders of a local folder, given a nullable parent.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    interface ILocalGetter
    {
        IList<Files.Local.File> GetChildFiles(Folders.Local.Folder? parent);
        IList<Folders.Local.Folder> GetChildFolders(Folders.Local.Folder? parent);
    }
}

/*
 * Lists child file and folder history records for a nullable parent, with separate overloads for
 * local and remote trees.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    interface IHistoryGetter
    {
        IList<Files.Local.History> GetChildFiles(Folders.Local.History? parent);
        IList<Files.Remote.History> GetChildFiles(Folders.Remote.History? parent);
        IList<Folders.Local.History> GetChildFolders(Folders.Local.History? parent);
        IList<Folders.Remote.History> GetChildFolders(Folders.Remote.History? parent);
    }
}

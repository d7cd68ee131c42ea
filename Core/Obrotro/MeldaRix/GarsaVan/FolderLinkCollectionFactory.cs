/*
 * Picks the platform's folder-link collection: an UninitializedFolderLinkCollection on Mono and a
 * FolderLinkCollection everywhere else.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    public static class FolderLinkCollectionFactory
    {
        public static IFolderLinkCollection Create()
        {
            if (SFSUtils.IsMono)
            {
                return new UninitializedFolderLinkCollection();
            }
            else
            {
                return new FolderLinkCollection();
            }
        }
    }
}

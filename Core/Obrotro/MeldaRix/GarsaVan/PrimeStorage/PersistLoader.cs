/*
 * Loads the prime files and folders under the parent with the given UID.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    interface PersistLoader
    {
        IList<SFPrimeFile> SelectFiles(ulong parentUID);
        IList<SFPrimeFolder> SelectFolders(ulong parentUID);
    }
}

/*
 * Writes prime storage: upserts a file or folder entry, deletes entries by UID, and sets a root's
 * path.
 */
namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    interface PersistWriter
    {
        SfPrimeFileSystemEntry UpdateOrInsert(SfPrimeFileSystemEntry primeFileOrFolder);
        void DeleteFile(ulong fileUID);
        void DeleteFolder(ulong folderUID);
        void SetRootPath(ulong rootUID, string path);
    }
}

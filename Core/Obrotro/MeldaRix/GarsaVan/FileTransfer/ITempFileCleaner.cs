/*
 * Contract for removing one temporary file by path, or all of them.
 */
namespace Obrotro.MeldaRix.GarsaVan.FileTransfer
{
    interface ITempFileCleaner
    {
        void CleanupTempFile(string tempPath);
        void ClearTempFiles();
    }
}

/*
 * Checks whether files and directories exist and deletes them, each call taking one path string.
 */
namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface IFileSystemIoWrapper
    {
        bool DoesFileExist(string fileName);

        void DeleteFile(string fileName);

        bool DoesDirectoryExists(string directoryPath);

        void DeleteDirectory(string directoryPath);
    }
}

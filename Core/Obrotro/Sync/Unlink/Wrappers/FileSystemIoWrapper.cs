/*
 * Passes through to File and Directory so callers can substitute them. DeleteDirectory is
 * recursive, so it removes the folder together with everything inside it.
 */
using System.IO;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class FileSystemIoWrapper : IFileSystemIoWrapper
    {
        public bool DoesFileExist(string fileName)
        {
            return File.Exists(fileName);
        }

        public void DeleteFile(string fileName)
        {
            File.Delete(fileName);
        }

        public bool DoesDirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public void DeleteDirectory(string directoryPath)
        {
            Directory.Delete(directoryPath, true);
        }
    }
}

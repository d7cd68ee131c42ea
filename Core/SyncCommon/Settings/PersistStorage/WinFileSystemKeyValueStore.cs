/*
 * Registry-backed settings store whose KeyPath points at the FileSystem settings subkey.
 */
namespace SyncCommon.Settings.PersistStorage
{
    internal class WinFileSystemKeyValueStore : WinPersistKeyValueStore
    {
        private const string FileSystemPath = @"Software\Obrotro\MeldaRix\FileSystem";

        public WinFileSystemKeyValueStore()
        {
            KeyPath = FileSystemPath;
        }
    }
}

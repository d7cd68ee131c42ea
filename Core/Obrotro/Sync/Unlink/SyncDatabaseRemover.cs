/*
 * Deletes two on-disk data folders during unlink: one under the sync root read from the registry,
 * and one under roaming AppData. Each folder is deleted recursively and skipped when it does not
 * exist. Any failure is rethrown as a plain Exception that carries only the original message.
 */
using System;
using System.IO;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink
{
    internal class SyncDatabaseRemover
    {
        private const string PrimeStorageDir = ".Database";

        private readonly IFileSystemIoWrapper _fileSystemIoWrapper;
        private readonly SyncRegistryAccessor _registryAccessor;
        private readonly IEnvironmentWrapper _environmentWrapper;

        public SyncDatabaseRemover(SyncRegistryAccessor registryAccessor, IFileSystemIoWrapper fileSystemIoWrapper, IEnvironmentWrapper environmentWrapper)
        {
            _fileSystemIoWrapper = fileSystemIoWrapper;
            _registryAccessor = registryAccessor;
            _environmentWrapper = environmentWrapper;
        }

        public virtual void RemovePrimeStorage()
        {
            try
            {
                // If RootLocation is null, Path.Combine throws, and the catch below rewraps that
                // exception like any other.
                var folder = Path.Combine(_registryAccessor.RootLocation, PrimeStorageDir);
                if (_fileSystemIoWrapper.DoesDirectoryExists(folder))
                {
                    _fileSystemIoWrapper.DeleteDirectory(folder);
                }
            }
            catch (Exception e)
            {
                // The new exception keeps only the message text, not the inner exception or its
                // stack trace.
                throw new Exception($"Error while deleting Prime Storage: {e.Message}");
            }
        }

        /// <summary>
        /// Deletes the SyncEngine folder under the roaming AppData\MeldaRix folder, recursively,
        /// and only if it exists.
        /// </summary>
        public virtual void RemoveSyncJobDatabase()
        {
            try
            {
                var folder = Path.Combine(_environmentWrapper.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldaRix", "SyncEngine");
                if (_fileSystemIoWrapper.DoesDirectoryExists(folder))
                {
                    _fileSystemIoWrapper.DeleteDirectory(folder);
                }
            }
            catch (Exception e)
            {
                throw new Exception($"Error while deleting Sync Job Database: {e.Message}");
            }
        }
    }
}

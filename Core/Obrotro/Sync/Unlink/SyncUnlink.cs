/*
 * Runs the account unlink through a static SimpleInjector container built when the class is first
 * used. Unlink registers the caller's logger and refuses to start while the sync process runs. It
 * returns early when sync is not configured, and otherwise runs five steps in fixed order. Each
 * step catches and logs its own exceptions and returns a success flag, so one failure does not
 * stop the later steps. The flags only choose the final log message.
 */
using System;
using Obrotro.Sync.Unlink.Exceptions;
using Obrotro.Sync.Unlink.Interfaces;
using Obrotro.Sync.Unlink.Wrappers;
using log4net;
using SimpleInjector;

namespace Obrotro.Sync.Unlink
{
    public static class SyncUnlink
    {
        public static void Unlink(ILog logging)
        {
            _logging = logging;
            // The logger must be registered before the first GetInstance below, because
            // SimpleInjector does not allow registrations after the container has resolved an
            // instance. FavoriteLinksRemover and UnlinkInfoSaver need ILog to be constructed.
            _container.RegisterInstance(logging);

            _logging.Info("Starting to unlink Sync account");
            // Registrations use the default transient lifestyle, so this creates a fresh handler
            // that looks up the process by name right now.
            if (_container.GetInstance<SyncProcessHandler>().IsSyncRunning)
            {
                throw new UnlinkException(UnlinkException.UnlinkStepType.InitCheck, "Sync process is currently running");
            }

            // Because resolution is transient, this accessor is separate from the ones that the
            // later steps resolve, and each has its own cache.
            var syncRegistryAccessor = _container.GetInstance<SyncRegistryAccessor>();
            if (!syncRegistryAccessor.IsConfigured)
            {
                _logging.Info("Sync is not configured, skipping unlink process");
                return;
            }

            // The registry wipe runs last because the earlier steps resolve new accessors that
            // still read RootLocation, Subdomain, Tld and the folder roots from the registry.
            var succeededPermissions = RevertPermissions(syncRegistryAccessor.RootLocation);
            var succeededSave = SaveUnlinkInfo();
            var succeededDatabases = RemoveDatabases();
            var succeededFavorites = RemoveFavoriteLinks();
            var succeededRegistry = WipeRegistrySettings();

            var partialNote = succeededPermissions && succeededSave && succeededDatabases && succeededFavorites && succeededRegistry ?
                "successful" :
                " with some errors";
            _logging.Info($"Unlink Process complete: {partialNote}");
        }

        /// <summary>
        /// This builds its own accessor and registry wrapper outside the container, so it works
        /// before Unlink has registered a logger.
        /// </summary>
        public static bool IsConfigured()
        {
            return new SyncRegistryAccessor(new RegistryWrapper()).IsConfigured;
        }

        /// <summary>
        /// This is called once by the static initializer of _container, and it also assigns that
        /// field itself. ILog is deliberately missing here; Unlink adds it.
        /// </summary>
        private static Container CreatContainer()
        {
            _container = new Container();
            _container.Register<ISystemEventWrapper, SystemEventWrapper>();
            _container.Register<IProcessWrapper, ProcessWrapper>();
            _container.Register<IProcessManager, ProcessManager>();

            _container.Register<SyncProcessHandler>();
            _container.Register<IRegistryWrapper, RegistryWrapper>();
            _container.Register<SyncRegistryAccessor>();
            
            _container.Register<ISqlite3Wrapper, Sqlite3Wrapper>();
            _container.Register<IFileSystemIoWrapper, FileSystemIoWrapper>();
            _container.Register<ISyncJobDatabaseWrapper, SyncJobDatabaseQuerier>();
            _container.Register<UnlinkInfoSaver>();
            _container.Register<IIoPermissionsWrapper, IoPermissionsWrapper>();
            
            _container.Register<IEnvironmentWrapper, EnvironmentWrapper>();
            _container.Register<SyncDatabaseRemover>();
            _container.Register<FavoriteLinksRemover>();
            _container.Register<IXmlWriter, XmlWriterWrapper>();

            return _container;

        }

        /// <summary>
        /// Constructor failures are caught here too, since the UnlinkInfoSaver constructor reads
        /// Subdomain and Tld from the registry.
        /// </summary>
        internal static bool SaveUnlinkInfo()
        {
            var succeeded = false;
            try
            {
                _logging.Info("Saving unlink information ...");
                _container.GetInstance<UnlinkInfoSaver>().Save();
                succeeded = true;
            }
            catch (Exception e)
            {
                _logging.Error("Unable to Save Unlink Information", e);
            }

            var partialNote = succeeded ? "succeeded" : "failed";
            _logging.Info($"Save Unlink Information {partialNote}");

            return succeeded;
        }

        /// <summary>
        /// Failures are caught here too, for example a null or missing path reported from
        /// IoPermissionsWrapper.
        /// </summary>
        internal static bool RevertPermissions(string path)
        {
            var succeeded = false;
            try
            {
                _logging.Info($"Reverting Permissions on {path} ...");
                _container.GetInstance<IIoPermissionsWrapper>().RevertToInheritedPermissions(path);
                succeeded = true;
            }
            catch (Exception e)
            {
                _logging.Error($"Unable to Revert Permissions for {path}", e);
            }

            var partialNote = succeeded ? "succeeded" : "failed";
            _logging.Info($"Reverting Permissions {partialNote}");

            return succeeded;
        }

        /// <summary>
        /// The sync job database is removed only if removing prime storage succeeds, because both
        /// calls share one try block.
        /// </summary>
        internal static bool RemoveDatabases()
        {
            var succeeded = false;
            try
            {
                var syncDatabaseRemover = _container.GetInstance<SyncDatabaseRemover>();
                _logging.Info("Removing prime storage database ...");
                syncDatabaseRemover.RemovePrimeStorage();
                _logging.Info("Removing sync job database ...");
                syncDatabaseRemover.RemoveSyncJobDatabase();

                succeeded = true;

            }
            catch (Exception e)
            {
                _logging.Error("Unable to Remove Databases", e);
            }

            var partialNote = succeeded ? "succeeded" : "failed";
            _logging.Info($"Remove Databases {partialNote}");

            return succeeded;
        }

        internal static bool RemoveFavoriteLinks()
        {
            var succeeded = false;
            try
            {
                _logging.Info("Removing Favorite Links ...");
                _container.GetInstance<FavoriteLinksRemover>().RemoveFavoritesLinks();
                succeeded = true;
            }
            catch (Exception e)
            {
                _logging.Error("Unable to Remove Favorite Links", e);
            }

            var partialNote = succeeded ? "succeeded" : "failed";
            _logging.Info($"Remove Favorite Links {partialNote}");

            return succeeded;
        }

        internal static bool WipeRegistrySettings()
        {
            var succeeded = false;
            try
            {
                var syncRegistryAccessor = _container.GetInstance<SyncRegistryAccessor>();
                // The device id is read before the wipe and written back afterwards, so it
                // survives the unlink. An empty id writes nothing and still counts as success,
                // while a failed SetDeviceId marks the step as failed.
                var deviceId = syncRegistryAccessor.DeviceId;
                _logging.Info("Wipe Settings ...");
                syncRegistryAccessor.WipeSettings();

                if (!string.IsNullOrEmpty(deviceId))
                {
                    _logging.Info("Saving Device Id ...");
                    succeeded = syncRegistryAccessor.SetDeviceId(deviceId);
                }
                else
                {
                    _logging.Info("No device Id in registry, ignore");
                    succeeded = true;
                }
            }
            catch (Exception e)
            {
                _logging.Error("Unable to Wipe Settings", e);
            }

            var partialNote = succeeded ? "succeeded" : "failed";
            _logging.Info($"Wipe Settings {partialNote}");

            return succeeded;

        }

        /// <summary>
        /// This runs when the class is first accessed, before any of its methods run.
        /// </summary>
        internal static Container _container = CreatContainer();
        /// <summary>
        /// This is null until Unlink sets it. The internal step methods log through it, so they
        /// need it set before they are called on their own.
        /// </summary>
        internal static ILog _logging;

    }
}

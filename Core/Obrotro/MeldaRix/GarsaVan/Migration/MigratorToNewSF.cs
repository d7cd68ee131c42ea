/*
 * Drives a resumable, phased migration of job roots to a new sync folder location. The stored
 * migration phase decides where ProcessMigration starts, and each finished step advances it
 * through local folder renames, sync config paths, the prime database, stored settings and
 * completion. Migrate blocks its caller on a named auto-reset event while ProcessMigration runs on
 * a worker task; the event is set on completion, cancellation, abort or an exception. A rename
 * failure that isn't an abort starts a timer that reruns ProcessMigration every five minutes, and
 * the caller stays blocked until a later run sets the event. A single shared instance is created
 * lazily under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.SyncEngine.Dashboard;
using JalvaRa.Utils;
using SyncCommon.Settings;
using Timer = System.Timers.Timer;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
	internal class MigratorToNewSF : Migrator
	{
        /// <summary>
        /// Name shared by Migrate, which creates and waits on the event, and SetCompleteEvent,
        /// which opens and sets it.
        /// </summary>
        public static readonly string MigrationCompletedEventName = "MigrationCompletedEvent";

        private ISyncEventPublisher _publisher;
        /// <summary>
        /// Roots are collected in this order, so Personal comes first in _jobRoots when present.
        /// MigratorJobRootFolders aborts only when the root at index 0 fails, which ties that check
        /// to this order.
        /// </summary>
        private List<RootFolderType> _validTypes;
        private List<JobRootToMigrate> _jobRoots;
        private List<SyncJob> _jobsFromSyncConfig;
        /// <summary>
        /// Guards both instance creation and Migrate, so a second Migrate call waits until the
        /// first one's event has fired.
        /// </summary>
        private static readonly object _migratorEntryPointsLock = new object();

        //every 5 min
        private int _retryMigrationIntervalInMinutes = 5;
        private readonly object _retryMigrationTimerLock = new object();
        /// <summary>
        /// Created on a retryable rename failure and disposed once the folder phase succeeds or
        /// aborts. Access goes through _retryMigrationTimerLock because ProcessMigration also runs
        /// from timer-started tasks.
        /// </summary>
        private Timer _retryMigrationTimer;

        #region Singleton

        private static MigratorToNewSF _instance = null;

        private MigratorToNewSF(ISyncEventPublisher publisher)
        {
            _publisher = publisher;
            _validTypes = new List<RootFolderType>
            {
                //The order is important!
                RootFolderType.Personal,
                RootFolderType.Favorites,
                RootFolderType.Shared
            };

            _jobRoots = new List<JobRootToMigrate>();
            using (SyncConfig confDb = new SyncConfig(null))
            {
                // The job list is read once here and reused by the sync config phase on every
                // later run, including retries.
                _jobsFromSyncConfig = confDb.GetAllJobs();
            }
        }

        /// <summary>
        /// Double-checked creation: once the instance exists, the publisher passed on later calls
        /// is not used.
        /// </summary>
        public static MigratorToNewSF GetInstance(ISyncEventPublisher publisher)
        {
            if (_instance == null)
            {
                lock (_migratorEntryPointsLock)
                {
                    if (_instance == null)
                    {
                        _instance = new MigratorToNewSF(publisher);
                    }
                }
            }
            return _instance;
        }
        #endregion

        public bool Migrate()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            lock (_migratorEntryPointsLock)
            {
                try
                {
                    using (SecureEventWaitHandle migrationCompletedEvent =
                        SecureEventWaitHandle.Create(
                            EventResetMode.AutoReset,
                            MigrationCompletedEventName,
                            trace,
                            true
                            ))
                    {
                        if (!migrationCompletedEvent.IsAvailable)
                        {
                            trace.Error("Unable to create migrationCompletedEvent.");
                        }

                        // The event is created before the task starts, so SetCompleteEvent on the
                        // worker can open it by name.
                        Task.Run(
                            () => ProcessMigration()
                        );

                        // No timeout: this returns only after some path calls SetCompleteEvent. A
                        // retryable folder failure keeps it waiting until a timer-started run
                        // finishes.
                        migrationCompletedEvent.WaitOne();
                        trace.Log("MigrationCompletedEvent was set, proceed with normal activity.");
                    }
                }
                finally
                {
                    trace.Exit();
                }
            }
            return true;
        }

        private void ProcessMigration()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {

                // Roots are built only on the first run, and later timer runs reuse the list. If
                // no root can be built, migration is cancelled.
                if (_jobRoots.Count == 0 && !InitializeJobRoots())
                {
                    CancelMigration();
                    return;
                }

                //Start the migration from the first phase
                if (Settings.Migration.Phase == MigrationPhase.NotStarted ||
                    Settings.Migration.Phase == MigrationPhase.AbortedFolderMigrationFailed)
                {
                    // A previously aborted folder phase restarts from the beginning like a fresh
                    // start. Any other stored phase resumes where it was.
                    Settings.Migration.Phase = MigrationPhase.LocalFolders;
                }
                
                //Migrate local folders: rename local folders on the disk (personal and others)
                if (Settings.Migration.Phase == MigrationPhase.LocalFolders)
                {
                    MigratorJobRootFolders migratorFolders = new MigratorJobRootFolders(_jobRoots);
                    bool migrationResult = migratorFolders.Migrate();
                    if (migrationResult)
                    {
                        // A retry timer left from an earlier failed attempt is no longer needed
                        // once the folders are renamed.
                        DisposeRetryMigrationTimer();
                        Settings.Migration.Phase = MigrationPhase.SyncConfigFile;
                    }
                    else
                    {
                        if (migratorFolders.AbortMigration)
                        {
                            DisposeRetryMigrationTimer();
                            AbortMigration();
                            return;
                        }
                        //Retry folders migration later
                        CreateRetryMigrationTimer();

                        trace.Error("Notifying UI migration failed");
                        // Returns without setting the completion event, so Migrate keeps blocking
                        // while the timer reruns this method every five minutes.
                        _publisher.Publish(new SyncMigrationFailedEvent());
                        return;
                    }
                }

                //Change paths of local folders in sync config database
                if (Settings.Migration.Phase == MigrationPhase.SyncConfigFile)  
                {
                    MigratorSyncConfig migratorSyncConfig = new MigratorSyncConfig(_jobRoots, _jobsFromSyncConfig);
                    migratorSyncConfig.Migrate();
                    // MigratorSyncConfig.Migrate always returns true, so the phase advances even
                    // if some jobs weren't updated. Each phase is written before the next if is
                    // tested, so one run falls through all remaining phases.
                    Settings.Migration.Phase = MigrationPhase.PrimeDB; //Move to PrimeDB migration phase
                }

                //Change paths in PrimeDb
                if (Settings.Migration.Phase == MigrationPhase.PrimeDB)
                {
                    MigratorPrimeDB migratorPrimeDb = new MigratorPrimeDB(_jobRoots);
                    migratorPrimeDb.Migrate();
                    Settings.Migration.Phase = MigrationPhase.Registry; //Move to Registry migration phase
                }

                //Change settings in Registry
                if (Settings.Migration.Phase == MigrationPhase.Registry)
                {
                    MigratorRegistry migratorRegistry = new MigratorRegistry(_jobRoots);
                    migratorRegistry.Migrate();
                    Settings.Migration.Phase = MigrationPhase.Completed; //Move to completion phase
                }

                //This is a separate phase for retrying completion activities: 
                //when migration has not completed successfully
                if (Settings.Migration.Phase == MigrationPhase.Completed)
                {
                    CompleteMigration(); //Complete migration
                }
            }
            catch (Exception e)
            {
                trace.Error("Migration phase failed: ");
                trace.Except(e);
                // An exception in any phase still releases Migrate's waiting caller. The stored
                // phase stays at the step that threw, so a later run resumes there.
                SetCompleteEvent();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Adds one root for each valid type for which JobRootToMigrate.GetJobRoot returns a root
        /// under the configured location. Returns false when the location is empty, no root is
        /// found, or an exception occurs, and ProcessMigration then cancels.
        /// </summary>
        private bool InitializeJobRoots()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                string newSyncRootFolder = Settings.Folders.RootLocation;

                if (string.IsNullOrEmpty(newSyncRootFolder))
                {
                    trace.Error("SyncRootLocation is not found in registry. Migration will be cancelled.");
                    return false;
                }

                foreach (RootFolderType type in _validTypes)
                {
                    JobRootToMigrate jobRoot = JobRootToMigrate.GetJobRoot(type, newSyncRootFolder);
                    if (jobRoot != null)
                    {
                        _jobRoots.Add(jobRoot);
                    }
                }

                if (_jobRoots.Count > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                trace.Error("Failed to initialize jobRoots for migration: ");
                trace.Except(e);
                return false;
            }
        }

        private void CreateRetryMigrationTimer()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            lock (_retryMigrationTimerLock)
            {
                if (_retryMigrationTimer == null)
                {
                    _retryMigrationTimer = new Timer();
                    // Five minutes gives 300000 ms. AutoReset keeps its default of true, so the
                    // timer fires every interval until disposed.
                    _retryMigrationTimer.Interval =
                        Convert.ToInt64(TimeSpan.FromMinutes(_retryMigrationIntervalInMinutes).TotalMilliseconds);
                    // Each tick calls RetryMigration, which queues ProcessMigration on a new task.
                    _retryMigrationTimer.Elapsed += (a, b) => RetryMigration();
                    _retryMigrationTimer.Start();
                    trace.Log("Sync Retry Migration Timer started.");
                }
            }
            trace.Exit();
        }

        private void DisposeRetryMigrationTimer()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            lock (_retryMigrationTimerLock)
            {
                if (_retryMigrationTimer != null)
                {
                    _retryMigrationTimer.Dispose();
                    _retryMigrationTimer = null;
                    trace.Log("Sync Retry Migration Timer disposed.");
                }
            }
            trace.Exit();
        }

        private void CancelMigration()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // Deletes the need flag, stored phase and folder name settings, so none of them carry
            // into a later run.
            trace.Log("Removing migration related values from registry...");
            Settings.Migration.Remove("MigrationNeeded");
            Settings.Migration.Remove("MigrationPhase");
            Settings.Migration.Remove("MigrationRemotePersonalFolderName");
            Settings.Migration.Remove("MigrationRemoteSharedFolderName");
            Settings.Migration.Remove("MigrationRemoteFavoritesFolderName");
            Settings.Migration.Remove("MigrationLocalPersonalFolderName");
            Settings.Migration.Remove("MigrationLocalSharedFolderName");
            Settings.Migration.Remove("MigrationLocalFavoritesFolderName");
            trace.Error("Notifying UI migration was cancelled");
            _publisher.Publish(new SyncMigrationCompleteOrCancelledEvent());
            // Cancellation notifies the UI and releases Migrate's waiting caller the same way
            // success does.
            SetCompleteEvent();
            trace.Exit();
        }

        private void RetryMigration()
        {
            Task.Run(
                () => ProcessMigration()
            );
        }

        private void CompleteMigration()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                //Set the last settings 
                Settings.Migration.Needed = false; //This also removes all other migration related settings from registry
                trace.Log("Notifying migration to new SF successfully completed");

                _publisher.Publish(new SyncMigrationCompleteOrCancelledEvent());
                SetCompleteEvent();

                // Until this line runs, the stored phase stays Completed, which ProcessMigration
                // sends straight back to CompleteMigration.
                Settings.Migration.Phase = MigrationPhase.Succeed;
            }
            finally
            {
                trace.Exit();
            }
        }

        private void AbortMigration()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // Storing this phase makes the next ProcessMigration restart from the local folder
            // phase.
            Settings.Migration.Phase = MigrationPhase.AbortedFolderMigrationFailed;
            trace.Error("Notifying UI migration aborted");
            _publisher.Publish(new SyncMigrationCompleteOrCancelledEvent());
            SetCompleteEvent();
            trace.Exit();
        }

        private void SetCompleteEvent()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // The event is opened by name instead of through a kept reference, so this works from
            // the worker task and timer runs. If no event with this name is found, only an error
            // is logged.
            using (SecureEventWaitHandle migrationCompletedEvent =
                SecureEventWaitHandle.Open(
                    MigrationCompletedEventName,
                    trace)
            )
            {
                if (!migrationCompletedEvent.IsAvailable)
                {
                    trace.Error("MigrationCompletedEvent not found.");
                }
                else
                {
                    migrationCompletedEvent.Set();
                }
            }
            trace.Exit();
        }
    }
}

using System;
using System.Collections.Generic;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Database;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using SyncCommon.Network;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Services
{
    /// <summary>
    /// Keeps the top-level system status. Events and network changes become operations; the
    /// current status's Transition gives the next status, and each change is published as a
    /// SyncSystemStatusChangeEvent. An operation the current status does not take changes nothing.
    /// </summary>
    public class SystemStatusTransitionManager
    {
        private static readonly Dictionary<Type, Operation> EventOperations = new Dictionary<Type, Operation>
        {
            { typeof(SyncEngineInitializedEvent), Operation.CompleteInitialization },
            { typeof(SyncInitializedEvent), Operation.CompleteInitialization },
            { typeof(SyncConfiguredEvent), Operation.CompleteSyncConfiguration },
            { typeof(SyncUnconfiguredEvent), Operation.UnconfigureSync },
            { typeof(SyncDashboardDataInitializingEvent), Operation.StartDashboardDataInitialization },
            { typeof(NetworkUnavailableEvent), Operation.FailNetworkConnection },
            { typeof(NetworkAvailableEvent), Operation.ConnectNetwork },
            { typeof(MeldaRixUserAuthenticationFailureEvent), Operation.FailMeldaRixUserAuthentication },
            { typeof(MeldaRixUserAuthenticatedEvent), Operation.CompleteMeldaRixUserAuthentication },
            { typeof(RestrictedZoneAuthenticationFailureEvent), Operation.FailRestrictedZoneAuthentication },
            { typeof(RestrictedZoneAuthenticatedEvent), Operation.CompleteRestrictedZoneAuthentication },
            { typeof(MeldaRixAccountMaintenanceStartedEvent), Operation.PutAccountIntoMaintenanceMode },
            { typeof(RecoverFromAccountMaintenanceEvent), Operation.RecoverFromAccountMaintenance },
            { typeof(MeldaRixUserDowngradedToClientEvent), Operation.DowngradeMeldaRixUserToClient },
            { typeof(SyncDisabledForMeldaRixAccountEvent), Operation.DisableSyncForMeldaRixAccount },
            { typeof(SyncEnabledForMeldaRixAccountEvent), Operation.EnableSyncForMeldaRixAccount },
            { typeof(SyncRemoteWipingEvent), Operation.StartWiping },
            { typeof(SyncMigrationStartedEvent), Operation.StartMigration },
            { typeof(SyncMigrationFailedEvent), Operation.FailMigration },
            { typeof(SyncMigrationCompleteOrCancelledEvent), Operation.CompleteOrCancelMigration },
            { typeof(SyncDatabasePreparationFailedEvent), Operation.PutSyncIntoUnrecoverableErrorState },
            { typeof(SyncDatabaseRecordRemovalFailedEvent), Operation.PutSyncIntoUnrecoverableErrorState },
            { typeof(SyncDatabaseWriteFailedEvent), Operation.PutSyncIntoUnrecoverableErrorState },
            { typeof(SyncPausedByUserEvent), Operation.PauseByUserSync },
            { typeof(SyncResumedByUserEvent), Operation.ResumeByUserSync },
            { typeof(SyncingEvent), Operation.StartSyncing },
            { typeof(SyncingCompleteEvent), Operation.CompleteSyncing }
        };

        private readonly ISyncEventService _eventService;
        private readonly object _statusLock = new object();
        private SystemStatus _currentStatus = new Initializing();

        public SystemStatusTransitionManager(ISyncEventService eventService, AvailabilityMonitor networkMonitor)
        {
            _eventService = eventService;
            // One handler for all events keeps them in publishing order.
            eventService.Subscribe(new SyncEventHandler<ISyncEvent>(HandleSyncEvent));
            networkMonitor.NetworkAvailabilityChanged += (sender, available) =>
                Apply(available ? Operation.ConnectNetwork : Operation.FailNetworkConnection);
        }

        public SystemStatus CurrentTopLevelSystemStatus
        {
            get
            {
                lock (_statusLock)
                {
                    return _currentStatus;
                }
            }
        }

        public static bool IsSystemStatusErrorStatus(SystemStatus systemStatus)
        {
            return systemStatus is SystemErrorStatus;
        }

        private void HandleSyncEvent(ISyncEvent syncEvent)
        {
            Operation operation;
            var queueStateChange = syncEvent as SyncQueueStateChangeEvent;
            if (queueStateChange != null)
            {
                // The transfer queue starting or running dry is the start and the end of syncing.
                Apply(queueStateChange.NewState == GarsaVanQueueState.Syncing ? Operation.StartSyncing : Operation.CompleteSyncing);
            }
            else if (EventOperations.TryGetValue(syncEvent.GetType(), out operation))
            {
                Apply(operation);
            }
        }

        private void Apply(Operation operation)
        {
            lock (_statusLock)
            {
                var nextStatus = _currentStatus.Transition(operation);
                if (nextStatus == null)
                {
                    return;
                }

                _currentStatus = nextStatus;
                // Published under the lock, so the change events queue in the order of the
                // transitions.
                _eventService.Publish(new SyncSystemStatusChangeEvent { SystemStatus = nextStatus });
            }
        }
    }
}

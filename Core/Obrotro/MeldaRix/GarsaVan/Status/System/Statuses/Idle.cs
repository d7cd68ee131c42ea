/*
 * The resting status, with the widest operation table of the statuses shown. It is built lazily on
 * the first `Transition` call and then decided by the base class. Besides the three default
 * groups, it can start dashboard initialization, syncing, a user pause or a migration, or
 * unconfigure sync.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Idle : SystemStatus
    {
        public override SystemStatus Transition(Operation operation)
        {
            if (ValidStatusOperations == null)
            {
                InitializeOperationStatusMap();
            }

            return base.Transition(operation);
        }

        private void InitializeOperationStatusMap()
        {
            var operationStatusMap = new Dictionary<Operation, SystemStatus>();
            // All three default groups must have disjoint keys, and none may contain the six
            // operations added below. Otherwise `Dictionary.Add` throws the first time this status
            // handles a transition.
            operationStatusMap.Add(DefaultAccountStatusTransitions);
            operationStatusMap.Add(DefaultNetworkAndAuthenticationStatusTransitions);
            operationStatusMap.Add(DefaultDatabaseErrorStatusTransitions);
            operationStatusMap.Add(Operation.StartDashboardDataInitialization, new DashboardDataInitializing());
            operationStatusMap.Add(Operation.UnconfigureSync, new Unconfigured());
            operationStatusMap.Add(Operation.StartSyncing, new Syncing());
            operationStatusMap.Add(Operation.PauseByUserSync, new PausedByUser());
            operationStatusMap.Add(Operation.StartMigration, new Migrating());
            ValidStatusOperations = operationStatusMap;
        }
    }
}

/*
 * The active sync status. Its table is built lazily on the first `Transition` call and then
 * decided by the base class.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Syncing : SystemStatus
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
            // Only the network/authentication and account default groups are merged, without the
            // database-error group used by `Idle`. Syncing either completes back to `Idle` or is
            // paused by the user.
            operationStatusMap.Add(DefaultNetworkAndAuthenticationStatusTransitions);
            operationStatusMap.Add(DefaultAccountStatusTransitions);
            operationStatusMap.Add(Operation.CompleteSyncing, new Idle());
            operationStatusMap.Add(Operation.PauseByUserSync, new PausedByUser());
            ValidStatusOperations = operationStatusMap;
        }
    }
}

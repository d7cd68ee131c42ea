/*
 * A status whose operation table is built lazily on the first `Transition` call, and the decision
 * is then left to the base class. From here, configuration completes to `Idle` or a migration
 * starts. It can also move to maintenance mode or to a network failure.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors
{
    public class Unconfigured : SystemErrorStatus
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
            // Only the database-error defaults are merged here. The account and network entries
            // are added one by one instead of through the wider default groups used by `Idle`. An
            // operation that is in the database group and also added below would throw when the
            // map is built.
            operationStatusMap.Add(DefaultDatabaseErrorStatusTransitions);
            operationStatusMap.Add(Operation.PutAccountIntoMaintenanceMode, new MeldaRixAccountInMaintenanceMode());
            operationStatusMap.Add(Operation.FailNetworkConnection, new NetworkFailing());
            operationStatusMap.Add(Operation.CompleteSyncConfiguration, new Idle());
            operationStatusMap.Add(Operation.StartMigration, new Migrating());
            ValidStatusOperations = operationStatusMap;
        }
    }
}

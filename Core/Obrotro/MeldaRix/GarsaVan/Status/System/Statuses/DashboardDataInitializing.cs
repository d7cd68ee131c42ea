/*
 * A status whose table of valid operations is built on the first `Transition` call, and the
 * decision is then left to the base class. Its table combines the account, database-error and
 * network/authentication default groups with explicit exits to `Idle`, `Unconfigured` and
 * `Migrating`.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class DashboardDataInitializing : SystemErrorStatus
    {
        public override SystemStatus Transition(Operation operation)
        {
            // The map is built once per instance, and later calls reuse it.
            if (ValidStatusOperations == null)
            {
                InitializeOperationStatusMap();
            }

            return base.Transition(operation);
        }

        private void InitializeOperationStatusMap()
        {
            var operationStatusMap = new Dictionary<Operation, SystemStatus>();
            // The groups are merged by the extension `Add`. If an operation appears in two groups,
            // or again in an explicit entry below, building the map throws on the first
            // `Transition` call.
            operationStatusMap.Add(DefaultAccountStatusTransitions);
            operationStatusMap.Add(DefaultDatabaseErrorStatusTransitions);
            operationStatusMap.Add(DefaultNetworkAndAuthenticationStatusTransitions);
            operationStatusMap.Add(Operation.CompleteSyncConfiguration, new Idle());
            operationStatusMap.Add(Operation.UnconfigureSync, new Unconfigured());
            operationStatusMap.Add(Operation.StartMigration, new Migrating());
            ValidStatusOperations = operationStatusMap;
        }
    }
}

/*
 * The status after a failed migration. Its lazily built table allows a single exit.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class MigrationFailure : SystemErrorStatus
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
            // The only way out is `CompleteOrCancelMigration`, which leads to
            // `DashboardDataInitializing`, the same target a successful migration reaches.
            var operationStatusMap = new Dictionary<Operation, SystemStatus>
                                         {
                                             {Operation.CompleteOrCancelMigration, new DashboardDataInitializing()}
                                         };
            ValidStatusOperations = operationStatusMap;
        }
    }
}

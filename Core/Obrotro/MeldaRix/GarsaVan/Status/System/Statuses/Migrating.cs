/*
 * A status with a lazily built table holding only two exits: completing or cancelling the
 * migration, or failing it.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Migrating : SystemErrorStatus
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
            // Completion and cancellation share one operation and both lead to
            // `DashboardDataInitializing`. Failure leads to `MigrationFailure`, and nothing else
            // is accepted here.
            var operationStatusMap = new Dictionary<Operation, SystemStatus>
                                         {
                                             {Operation.CompleteOrCancelMigration, new DashboardDataInitializing()}
                                             , {Operation.FailMigration, new MigrationFailure()}
                                         };
            ValidStatusOperations = operationStatusMap;
        }
    }
}

/*
 * A terminal error status whose lazily built table is empty, so no operation has an entry leading
 * out.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class SyncUnrecoverableErrorState : SystemErrorStatus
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
            // The empty map is still assigned, so the null check in `Transition` does not rebuild
            // it on every call.
            ValidStatusOperations = new Dictionary<Operation, SystemStatus>();
        }
    }
}

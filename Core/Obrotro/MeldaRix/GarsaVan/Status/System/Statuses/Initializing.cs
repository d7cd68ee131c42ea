/*
 * Start-up status, derived from SystemErrorStatus, whose operation map is built on the first
 * Transition call. The map holds the default database error transitions plus
 * CompleteInitialization leading to Idle.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Initializing : SystemErrorStatus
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
            var validTransitions = new Dictionary<Operation, SystemStatus>();
            // The defaults go in first; Dictionary.Add then throws if they already contain
            // CompleteInitialization.
            validTransitions.Add(SystemStatus.DefaultDatabaseErrorStatusTransitions);

            validTransitions.Add(Operation.CompleteInitialization, new Idle());

            ValidStatusOperations = validTransitions;
        }
    }
}

/*
 * Network error status that builds its operation map on the first Transition call, then lets the
 * base class resolve the operation.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network
{
    /// <summary>
    /// Only ConnectToMeldaRix is listed from this state, and it leads back to Idle.
    /// </summary>
    public class MeldaRixConnectionFailing : SystemErrorStatus
    {
        public override SystemStatus Transition(Operation operation)
        {
            // Building the map here means it exists before the base lookup reads it; each instance
            // creates its own map and Idle target on first use.
            if (ValidStatusOperations == null)
            {
                InitializeOperationStatusMap();
            }

            return base.Transition(operation);
        }

        private void InitializeOperationStatusMap()
        {
            ValidStatusOperations = new global::System.Collections.Generic.Dictionary<Operation, SystemStatus>()
            {
                { Operation.ConnectToMeldaRix, new Idle() }
            };
        }
    }
}

/*
 * Account error status that builds its operation map on the first Transition call, then lets the
 * base class look the operation up.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account
{
    /// <summary>
    /// Only LinkMeldaRixAccount is listed from this state, and it leads back to Idle.
    /// </summary>
    public class MeldaRixAccountUnlinked : SystemErrorStatus
    {
        public override SystemStatus Transition(Operation operation)
        {
            // The map stays null until a transition is requested, so building it here means the
            // base lookup never sees null; each instance gets its own Idle target.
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
                { Operation.LinkMeldaRixAccount, new Idle() }
            };
        }
    }
}

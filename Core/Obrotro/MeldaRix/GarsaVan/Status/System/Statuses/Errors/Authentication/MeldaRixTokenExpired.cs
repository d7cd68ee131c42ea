/*
 * Authentication error status that builds its operation map on the first Transition call, then
 * hands the lookup to the base class.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication
{
    /// <summary>
    /// Only RefreshMeldaRixToken is listed from this state, and it leads back to Idle.
    /// </summary>
    public class MeldaRixTokenExpired : SystemErrorStatus
    {
        public override SystemStatus Transition(Operation operation)
        {
            // The map starts null, so it is created here once per instance, along with a new Idle
            // target, before the base lookup reads it.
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
                { Operation.RefreshMeldaRixToken, new Idle() }
            };
        }
    }
}

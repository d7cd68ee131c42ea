using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication
{
    /// <summary>
    ///  System error status. To be used when GarsaVan is unable to complete restricted zone authentication. 
    /// </summary>
    public class RestrictedZoneAuthenticationFailing : SystemErrorStatus
    {
        /// <summary>
        ///  Transitions status based on the operation given.
        /// </summary>
        /// <param name="operation"> Operation</param>
        public override SystemStatus Transition(Operation operation)
        {
            // The map is built on first use; a later failure leaves it null so the next call tries
            // again.
            if (ValidStatusOperations == null)
            {
                InitializeOperationStatusMap();
            }
            return base.Transition(operation);
        }

        /// <summary>
        ///  Initializes all the available transition options given an operation. 
        /// </summary>
        private void InitializeOperationStatusMap()
        {
            // The account defaults are copied in first, so the entries added after them must not
            // reuse one of their operations.
            var transitionOptions = new Dictionary<Operation, SystemStatus>();

            transitionOptions.Add(DefaultAccountStatusTransitions);

            // A duplicate key here would make Dictionary.Add throw, so these operations must stay
            // distinct from the account defaults.
            transitionOptions.Add(Operation.FailNetworkConnection, new NetworkFailing());

            transitionOptions.Add(Operation.FailMeldaRixUserAuthentication, new MeldaRixUserAuthenticationFailing());

            // Only finishing restricted zone authentication returns to Idle; the other entries
            // move to a different error status.
            transitionOptions.Add(Operation.CompleteRestrictedZoneAuthentication, new Idle());

            ValidStatusOperations = transitionOptions;
        }
    }
}

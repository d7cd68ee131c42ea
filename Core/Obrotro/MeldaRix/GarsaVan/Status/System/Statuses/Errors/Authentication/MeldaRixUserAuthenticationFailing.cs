using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication
{
    /// <summary>
    ///  System error status. To be used when GarsaVan is unable to complete authentication for MeldaRix User.
    /// </summary>

    public class MeldaRixUserAuthenticationFailing : SystemErrorStatus
    {
        /// <summary>
        ///  Transitions status based on the operation given.
        /// </summary>
        /// <param name="operation"> Operation</param>
        public override SystemStatus Transition(Operation operation)
        {
            // The map is built on first use, so the first Transition call pays the setup cost.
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
            var transitionOptions = new Dictionary<Operation, SystemStatus>();

            // The account defaults go in first; an operation listed there as well as below would
            // make Add throw.
            transitionOptions.Add(DefaultAccountStatusTransitions);

            transitionOptions.Add(Operation.FailNetworkConnection, new NetworkFailing());

            // Restricted zone failure is left out, so FailRestrictedZoneAuthentication gives null
            // from this status.
            transitionOptions.Add(Operation.CompleteMeldaRixUserAuthentication, new Idle());

            ValidStatusOperations = transitionOptions;
        }
    }
}

using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account
{
    /// <summary>
    ///  System error status. To be used when GarsaVan detects that the backend account is in maintainence mode.
    /// </summary>
    public class MeldaRixAccountInMaintenanceMode : SystemErrorStatus
    {
        /// <summary>
        ///  Transitions status based on the operation given.
        /// </summary>
        /// <param name="operation"> Operation</param>
        public override SystemStatus Transition(Operation operation)
        {
            // The map is built on first use and then reused by this instance.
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
            // Sign-in failures are left out, so while in maintenance only network loss or recovery
            // change the status.
            ValidStatusOperations = new Dictionary<Operation, SystemStatus>()
            {
                { Operation.FailNetworkConnection, new NetworkFailing() },
                { Operation.RecoverFromAccountMaintenance, new Idle() }
            };
        }        
    }
}

using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using System.Collections.Generic;
namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network
{
    /// <summary>
    ///  System error status. To be used when GarsaVan is unable to connect to external network. 
    /// </summary>
    public class NetworkFailing : SystemErrorStatus
    {
        /// <summary>
        ///  Transitions status based on the operation given.
        /// </summary>
        /// <param name="operation"> Operation</param>
        public override SystemStatus Transition(Operation operation)
        {
            // The map is built lazily on the first transition, so a new instance holds no map
            // until Transition is called.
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
            // The only way out of this status is ConnectNetwork, which leads to Idle; any other
            // operation yields null.
            ValidStatusOperations = new Dictionary<Operation, SystemStatus>()
            {
                { Operation.ConnectNetwork, new Idle() }
            };
        }
    }
}

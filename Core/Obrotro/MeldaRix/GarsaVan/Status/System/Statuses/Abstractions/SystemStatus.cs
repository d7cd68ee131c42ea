/*
 * Status state machine: each status holds a map from Operation to the status that operation leads
 * to, and Transition looks the operation up. An operation that is not in the map gives null
 * instead of throwing, so callers have to read null as not allowed from the current status. Some
 * subclasses fill the map in their constructor and others fill it on the first Transition call.
 * The three static maps list common transitions that subclasses can copy into their own maps.
 * Their target statuses are created once, when SystemStatus is first used, so every lookup through
 * a copied map returns the same object.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions
{
    /// <summary>
    ///  Abstract status class to be used by GarsaVan. Each status subclass should define valid status operations and transition states.
    /// </summary>
    public abstract class SystemStatus
    {
        /// <summary>
        /// Maps known operations to resultant status. 
        /// </summary>
        protected Dictionary<Operation, SystemStatus> ValidStatusOperations { get; set; }

        /// <summary>
        ///  Descriptive details about current status instance.
        /// </summary>
        public string StatusDetails { get; set; }

        #region Default Operation Status Maps
        protected static Dictionary<Operation, SystemStatus> DefaultNetworkAndAuthenticationStatusTransitions = new Dictionary<Operation, SystemStatus>()
        {
                { Operation.FailNetworkConnection, new NetworkFailing() },
                { Operation.FailRestrictedZoneAuthentication, new RestrictedZoneAuthenticationFailing() },
                { Operation.FailMeldaRixUserAuthentication, new MeldaRixUserAuthenticationFailing() }
        };

        protected static Dictionary<Operation, SystemStatus> DefaultAccountStatusTransitions = new Dictionary<Operation, SystemStatus>()
        {
                { Operation.PutAccountIntoMaintenanceMode, new MeldaRixAccountInMaintenanceMode() },
                { Operation.DowngradeMeldaRixUserToClient, new MeldaRixUserDowngradedToClient() },
                { Operation.DisableSyncForMeldaRixAccount, new SyncDisabledForMeldaRixAccount() },
                { Operation.StartWiping, new Wiping() }
        };

        protected static Dictionary<Operation, SystemStatus> DefaultDatabaseErrorStatusTransitions = new Dictionary<Operation, SystemStatus>()
        {
                { Operation.PutSyncIntoUnrecoverableErrorState, new SyncUnrecoverableErrorState() }
        };  
        #endregion  

        /// <summary>
        ///  Transitions status based on the operation given.
        /// </summary>
        /// <param name="operation"> Operation</param>
        public virtual SystemStatus Transition(Operation operation)
        {
            SystemStatus result;
            // ValidStatusOperations must already be set here, which is why subclasses that build
            // the map lazily build it in their override before calling this method.
            if(!ValidStatusOperations.TryGetValue(operation, out result))
            {
                // For example, NetworkFailing knows only ConnectNetwork, so asking it for
                // StartWiping returns null.
                return null;
            }
            return result;
        }        
    }
}

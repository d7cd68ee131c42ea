/*
 * A user-paused status whose table is filled in the constructor rather than on the first
 * `Transition`.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class PausedByUser : SystemStatus
    {
        /// <summary>
        /// Each construction also creates the four target statuses. `Idle` builds its own map
        /// lazily, so creating one here does not in turn build `PausedByUser` again.
        /// </summary>
        public PausedByUser()
        {
            var operationToStatusMap = new Dictionary<Operation, SystemStatus>();
            operationToStatusMap.Add(Operation.ResumeByUserSync, new Idle());
            operationToStatusMap.Add(Operation.StartWiping, new Wiping());
            operationToStatusMap.Add(Operation.DisableSyncForMeldaRixAccount, new SyncDisabledForMeldaRixAccount());
            operationToStatusMap.Add(Operation.DowngradeMeldaRixUserToClient, new MeldaRixUserDowngradedToClient());
            ValidStatusOperations = operationToStatusMap;
        }
    }
}

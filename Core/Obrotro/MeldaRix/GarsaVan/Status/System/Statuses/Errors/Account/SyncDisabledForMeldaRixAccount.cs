using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account
{
    /// <summary>
    ///  System error status. To be used when GarsaVan detects that the MeldaRix account has disabled sync.
    /// </summary>
    public class SyncDisabledForMeldaRixAccount : SystemErrorStatus
    {
        /// <summary>
        ///  Initializes a new instance of the <see cref="SyncDisabledForMeldaRixAccount"/> class.
        ///  Transitions for all status operation is blocked until Sync is enabled for Meldarix account.
        /// </summary>
        public SyncDisabledForMeldaRixAccount()
        {
            // This map is set in the constructor, unlike the other error statuses, and holds a
            // single exit: enabling sync returns to Idle.
            ValidStatusOperations = new Dictionary<Operation, SystemStatus>()
            {
               { Operation.EnableSyncForMeldaRixAccount, new Idle() }
            };
        }       
    }
}

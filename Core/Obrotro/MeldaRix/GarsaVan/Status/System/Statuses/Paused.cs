/*
 * Paused status that accepts the default network, authentication and account transitions, plus
 * ResumeSyncing leading to a new Syncing.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Paused : SystemStatus
    {
        public Paused()
        {
            var validTransitions = new global::System.Collections.Generic.Dictionary<Operation, SystemStatus>();
            validTransitions.Add(SystemStatus.DefaultNetworkAndAuthenticationStatusTransitions);
            validTransitions.Add(SystemStatus.DefaultAccountStatusTransitions);

            // This goes in after the default groups; the standard Add throws if either group
            // already holds ResumeSyncing.
            validTransitions.Add(Operation.ResumeSyncing, new Syncing());

            ValidStatusOperations = validTransitions;
        }
    }
}

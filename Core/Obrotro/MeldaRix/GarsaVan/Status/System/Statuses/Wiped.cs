/*
 * Status after a wipe; its constructor sets an empty operation map, listing no operation out of
 * it.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses
{
    public class Wiped : SystemStatus
    {
        public Wiped()
        {
            ValidStatusOperations = new global::System.Collections.Generic.Dictionary<Enumerations.Operation, SystemStatus>();
        }
    }
}

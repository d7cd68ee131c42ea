/*
 * An error status whose operation table is set empty in the constructor, so no operation has an
 * entry leading out of it.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors
{
    public class MeldaRixUserDowngradedToClient : SystemErrorStatus
    {
        public MeldaRixUserDowngradedToClient()
        {
            ValidStatusOperations = new Dictionary<Enumerations.Operation, SystemStatus>();
        }
    }
}

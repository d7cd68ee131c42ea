/*
 * Account error status whose constructor sets an empty operation map, so no operation is listed as
 * leading out of it.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account
{
    public class MeldaRixAccountDowngradedToClient : SystemErrorStatus
    {
        public MeldaRixAccountDowngradedToClient()
        {
            ValidStatusOperations = new global::System.Collections.Generic.Dictionary<Enumerations.Operation, SystemStatus>();
        }
    }
}

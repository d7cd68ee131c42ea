/*
 * Error status that sets an empty operation map, so no operation is listed as leading anywhere.
 */
namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions
{
    public class SystemFatalErrorStatus : SystemErrorStatus
    {
        public SystemFatalErrorStatus()
        {
            ValidStatusOperations = new global::System.Collections.Generic.Dictionary<Enumerations.Operation, SystemStatus>();
        }
    }
}

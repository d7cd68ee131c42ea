/*
 * Fatal database error status that inherits the empty operation map of SystemFatalErrorStatus.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Database
{
    public class SyncDatabasePreparationFailure : SystemFatalErrorStatus
    {
    }
}

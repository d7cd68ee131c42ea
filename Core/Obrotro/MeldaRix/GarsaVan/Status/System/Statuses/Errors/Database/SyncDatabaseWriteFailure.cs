/*
 * Database error status that derives from SystemErrorStatus and sets no operation map of its own.
 */
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Database
{
    public class SyncDatabaseWriteFailure : SystemErrorStatus
    {
    }
}

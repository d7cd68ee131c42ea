/*
 * Supplies the stored sync jobs as a list of SyncJob models.
 */
using System.Collections.Generic;
using Obrotro.Sync.Unlink.Models;

namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface ISyncJobDatabaseWrapper
    {
        List<SyncJob> GetAllJobs();
    }
}

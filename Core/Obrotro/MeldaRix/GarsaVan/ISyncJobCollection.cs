/*
 * SyncJob collection with an Initialized flag and lookup by absolute path.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    using System.Collections.Generic;

    internal interface ISyncJobCollection : ICollection<SyncJob>
    {
        bool Initialized { get; }
        bool TryGetByPath(string absPath, out SyncJob job);
    }
}

namespace Obrotro.MeldaRix.GarsaVan.Scheduler.Events
{
    internal enum EventType
    {
        /// <summary>
        /// Indicate a new sync job has been queued.
        /// </summary>
        NewSyncJob,

        /// <summary>
        /// Indicates change has been detected in the local filesystem.
        /// </summary>
        LocalFilesystemEvent,

        /// <summary>
        /// Indicates change in remote filesystem (as noticed by ENS event).
        /// </summary>
        RemoteFilesystemEvent,

        /// <summary>
        /// Members without explicit values are numbered by position, so inserting one shifts the
        /// numbers of all members after it.
        /// </summary>
        Startup,

		ConnectivityChange,
		FullSyncRequested,
        FailsafeTimer
    }
}

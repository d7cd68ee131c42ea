namespace SyncEngineDirectAPI
{
    /// <summary>
    /// Public event interface for receiving native sync engine notifications.
    /// </summary>
    public interface ISyncEngineEventListener
    {
        /// <summary>
        /// Not read by NativeEventListener; it only wires up the handler methods below.
        /// </summary>
        uint RegistrationId
        {
            get;
            set;
        }

        /// <summary>
        /// Called with progress updates for a file during sync operations.
        /// </summary>
        void OnFileProgressChange(object sender, ProgressChangeEventArgs args);

        /// <summary>
        /// Called on a file state change.
        /// </summary>
        void OnFileStateChange(object sender, FileStateChangeEventArgs args);

        /// <summary>
        /// Called when an error in a Sync job occurs that is scoped to a file.
        /// </summary>
        void OnFileSyncError(object sender, FileErrorNotificationEventArgs args);

        /// <summary>
        /// Called with progress updates for a sync Job.
        /// </summary>
        void OnJobProgressChange(object sender, ProgressChangeEventArgs args);

        /// <summary>
        /// Called on a sync job state change.
        /// </summary>
        void OnSyncJobStateChange(object sender, JobStateChangeEventArgs args);

        /// <summary>
        /// Called when a sync job queue state changes.
        /// </summary>
        void OnSyncQueueStateChange(object sender, QueueStateChangeEventArgs args);

        /// <summary>
        /// Called when any Sync job has an error - different from a file-scoped error as it concerns the job overall.
        /// </summary>
        void OnSyncJobError(object sender, JobErrorNotificationEventArgs args);

        /// <summary>
        /// Called to inform the listener about engine information.
        /// </summary>
        void OnListenerStateChange(object sender, ListenerStateChangeArgs args);


        /// <summary>
        /// Called when the sign-in token state changes; the args carry the engine result and the
        /// auth id, with JobId always 0.
        /// </summary>
        void OnAuthenticationStateChange(object sender, AuthenticationStateChangeEventArgs args);
    }
}

namespace JalvaRa.SyncEngine
{
    /// <summary>
    /// No explicit values, so members number from zero in order; reordering changes the numbers.
    /// </summary>
    public enum SfNotifType
    {
        sf_type_file,
        sf_type_job,
        sf_type_listener,
        sf_type_queue
    };

    /// <summary>
    /// Members number from zero in declaration order, so new values belong at the end.
    /// </summary>
    public enum SfNotifClass
    {
        sf_notif_state,
        sf_notif_progress,
        sf_notif_upload_progress,
    };

    // Listener States
    public enum GarsaVanListenerState
    {
        /// <summary>
        /// The only listener state defined, value zero.
        /// </summary>
        listener_terminated, // When the sycn-engine terminates, This state will be set
    };

    /// <summary>
    /// Values follow declaration order from zero, so reordering changes the numbers.
    /// </summary>
    public enum SyncStateEnum
    {
        SyncStateNormal,        // SyncRoot in-sync with remote zfs.
        SyncStateSyncing,       // Sync is in progress now, but unknown how/if this will impact SyncRoot.
        SyncStatePaused,        // Sync has been explicitly paused and is still not completed; SyncRoot may be out-of-sync with remote zfs now.
        SyncStateError,         // SyncRoot is in an erroneous state and is not in-sync with the remote zfs.
    };
}

/*
 * Bridges the native sync engine to a consumer's ISyncEngineEventListener. The constructor
 * subscribes each listener method to a matching internal event and then registers this object with
 * SyncEngineService. Each incoming notification is classified by its class (stock or progress) and
 * type, turned into one event-args object plus a type tag, and the tag picks the event to raise.
 * Notifications matching no case, and listener notifications with a nonzero State, raise nothing.
 * Handlers run synchronously inside ReceiveEngineNotification, on whatever thread delivers the
 * notification.
 */
using Obrotro.MeldaRix.GarsaVan;
using JalvaRa.Diagnostics;
using System;
using System.Reflection;

namespace SyncEngineDirectAPI
{
    /// <summary>
    /// For receiving native sync engine notifications - this internal implementation transforms them into the public Event args
    /// that API consumers subscribe to for sync engine notifications.
    /// </summary>
    internal class NativeEventListener : INotificationListener
    {
        /// <summary>
        /// Read only by RegisterForNativeEvents in this class.
        /// </summary>
        SyncEngineService _syncEngineService;

        /// <summary>
        /// Each event pairs with one ISyncEngineEventListener method, and the constructor attaches
        /// the given listener to all nine.
        /// </summary>
        internal event EventHandler<ProgressChangeEventArgs> JobProgressNotification;
        internal event EventHandler<ProgressChangeEventArgs> FileProgressNotification;
        internal event EventHandler<FileStateChangeEventArgs> FileStateChange;
        internal event EventHandler<FileErrorNotificationEventArgs> FileSyncError;
        internal event EventHandler<JobStateChangeEventArgs> SyncJobStateChange;
        internal event EventHandler<JobErrorNotificationEventArgs> SyncJobError;
        internal event EventHandler<ListenerStateChangeArgs> ListenerStateChange;
        internal event EventHandler<QueueStateChangeEventArgs> SyncQueueStateChange;
        internal event EventHandler<AuthenticationStateChangeEventArgs> AuthenticationStateChange;

        /// <summary>
        /// A null listener throws NullReferenceException at the first subscription, before anything
        /// is registered with the service.
        /// </summary>
        public NativeEventListener(SyncEngineService syncEngineService, ISyncEngineEventListener listener)
        {
            _syncEngineService = syncEngineService;

            //register the api listener for notifs here
            JobProgressNotification += listener.OnJobProgressChange;
            FileProgressNotification += listener.OnFileProgressChange;
            FileStateChange += listener.OnFileStateChange;
            FileSyncError += listener.OnFileSyncError;
            SyncJobStateChange += listener.OnSyncJobStateChange;
            SyncJobError += listener.OnSyncJobError;
            ListenerStateChange += listener.OnListenerStateChange;
            SyncQueueStateChange += listener.OnSyncQueueStateChange;
            AuthenticationStateChange += listener.OnAuthenticationStateChange;
            // Registration comes after every handler is attached, so a notification delivered
            // right after registering already finds subscribers instead of hitting a null event.
            RegisterForNativeEvents();
        }

        /// <summary>
        /// Receives notifications sent by the sync engine.
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="jobId"></param>
        public void ReceiveEngineNotification(Obrotro.MeldaRix.GarsaVan.Notification notification, uint? jobId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            // Both stay null for any class and type combination not handled below, and the
            // dispatch step then raises nothing.
            SyncEngineEventArgs eventArgs = null;
            Nullable<SyncEngineEventArgs.EventArgumentType> eventType = null; //subtype of the event arg used for CLR event subscribers

            if (notification.NotificationClass == SfNotifClass.NOTIF_CLASS_STOCK)
            {
                switch (notification.NotificationType)
                {
                    case SfNotifType.NOTIF_TYPE_FILE_STATE:
                        // For file and job state notifications, a non-OK result turns the
                        // notification into an error event instead of a state change.
                        if (notification.Result != JalvaRa.SyncEngine.SfResult.SF_S_OK)
                        {
                            // jobId.Value throws InvalidOperationException if the engine passed no
                            // job id. The same holds in every branch except queue and token state.
                            eventArgs = new FileErrorNotificationEventArgs(jobId.Value, notification.FilePath, (uint)notification.Result, "");
                            eventType = SyncEngineEventArgs.EventArgumentType.FileErrorNotification;
                        }
                        else
                        {
                            eventArgs = new FileStateChangeEventArgs(jobId.Value, notification.FilePath, (JalvaRa.SyncEngine.SfFileState)notification.State);
                            eventType = SyncEngineEventArgs.EventArgumentType.FileStateChange;
                        }
                        break;
                    case SfNotifType.NOTIF_TYPE_JOB_STATE:
                        if (notification.Result != JalvaRa.SyncEngine.SfResult.SF_S_OK)
                        {
                            eventArgs = new JobErrorNotificationEventArgs(jobId.Value, notification.FilePath, (uint)notification.Result, "");
                            eventType = SyncEngineEventArgs.EventArgumentType.JobErrorNotification;
                        }
                        else
                        {
                            eventArgs = new JobStateChangeEventArgs(jobId.Value, notification.FilePath, (JalvaRa.SyncEngine.GarsaVanJobState)notification.State);
                            eventType = SyncEngineEventArgs.EventArgumentType.JobStateChange;
                        }
                        break;
                    case SfNotifType.NOTIF_TYPE_LISTENER_STATE:
						// Listener notifications with any State other than 0 fall through with
						// eventType still null, so they are dropped.
						if(notification.State == 0)
						{
							eventArgs = new ListenerStateChangeArgs(jobId.Value, notification.DebugString, notification.FilePath, (uint)notification.Result);
							eventType = SyncEngineEventArgs.EventArgumentType.ListenerStateChange;
						}
                        break;
                    // Queue state events carry no job id or path, so jobId is not read here and
                    // may be null.
                    case SfNotifType.NOTIF_TYPE_QUEUE_STATE:
                        eventArgs = new QueueStateChangeEventArgs((JalvaRa.SyncEngine.GarsaVanQueueState)(notification.State));
                        eventType = SyncEngineEventArgs.EventArgumentType.QueueStateChange;
                        break;
                    case SfNotifType.NOTIF_TYPE_TOKEN_STATE:
                        // The notification's FilePath becomes the AuthId, and the raw SfResult is
                        // passed through without a success check.
                        eventArgs = new AuthenticationStateChangeEventArgs(notification.Result, notification.FilePath);
                        eventType = SyncEngineEventArgs.EventArgumentType.TokenStateChange;
                        break;
                }
            }
            else if (notification.NotificationClass == SfNotifClass.NOTIF_CLASS_PROGRESS)
            {
                switch (notification.NotificationType)
                {
                    case SfNotifType.NOTIF_TYPE_FILE_STATE:
                        eventArgs = new ProgressChangeEventArgs(jobId.Value, notification.FilePath, notification.OverallProgress.Total, notification.OverallProgress.Done);
                        eventType = SyncEngineEventArgs.EventArgumentType.FileProgressChange;
                        break;
                    case SfNotifType.NOTIF_TYPE_JOB_STATE:
                        eventArgs = new ProgressChangeEventArgs(jobId.Value, notification.FilePath, notification.OverallProgress.Total, notification.OverallProgress.Done);
                        eventType = SyncEngineEventArgs.EventArgumentType.JobProgressChange;
                        break;
                }
            }

            // Routing uses this local tag rather than eventArgs.ArgType, because file and job
            // progress share ProgressChangeEventArgs, whose constructor always sets
            // FileProgressChange.
            if(eventType != null)
            {
                switch(eventType)
                {
                    case SyncEngineEventArgs.EventArgumentType.FileErrorNotification:
                        // The null-conditional invoke skips events that have no subscribers. Any
                        // exception a handler throws propagates back out of
                        // ReceiveEngineNotification to the caller.
                        FileSyncError?.Invoke(this, (FileErrorNotificationEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.FileProgressChange:
                        FileProgressNotification?.Invoke(this, (ProgressChangeEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.FileStateChange:
                        FileStateChange?.Invoke(this, (FileStateChangeEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.JobErrorNotification:
                        SyncJobError?.Invoke(this, (JobErrorNotificationEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.JobProgressChange:
                        JobProgressNotification?.Invoke(this, (ProgressChangeEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.JobStateChange:
                        SyncJobStateChange?.Invoke(this, (JobStateChangeEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.ListenerStateChange:
                        ListenerStateChange?.Invoke(this, (ListenerStateChangeArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.QueueStateChange:
                        SyncQueueStateChange?.Invoke(this, (QueueStateChangeEventArgs)eventArgs);
                        break;
                    case SyncEngineEventArgs.EventArgumentType.TokenStateChange:
                        AuthenticationStateChange?.Invoke(this, (AuthenticationStateChangeEventArgs)eventArgs);
                        break;
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Hands this instance to the service as its in-process INotificationListener, which is how
        /// engine notifications reach ReceiveEngineNotification.
        /// </summary>
        private void RegisterForNativeEvents()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _syncEngineService.SetInProcessNotificationListener(this);

            trace.Exit();
        }
    }
}

/*
 * Process-wide singleton that sends each posted notification to one in-process listener and to a
 * set of IPC handlers. Post tries the in-process listener first. While none is set, notifications
 * are queued and are not sent over IPC either, and SetInProcessListener later replays the queue
 * through Post. Delivery runs in Task.Run tasks, so separate posts may arrive out of order. _lock
 * guards the listener field, the queue and the handler set.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    using System.Collections.Generic;
    using Obrotro.MeldaRix.GarsaVan.Interop;
    using Obrotro.MeldaRix.GarsaVan.Interop.Mono;
    using Obrotro.MeldaRix.GarsaVan.Utils;
    using JalvaRa.SyncEngine;
    using System.Threading.Tasks;

    internal class UINotifier
    {
        object _lock = new object();
        
        static UINotifier _instance;
        static readonly object _instanceLock = new object();
        /// <summary>
        /// Double-checked locking creates the single instance lazily on first use.
        /// </summary>
        public static UINotifier Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock(_instanceLock)
                    {
                        if(_instance == null)
                        {
                            _instance = new UINotifier();
                        }
                    }
                }

                return _instance;
            }
        }

        readonly HashSet<NotificationHandler> _ipcListeners = new HashSet<NotificationHandler>();

        INotificationListener _inProcessListener;
        readonly List<Notification> _unsentNotifications = new List<Notification>();

        /// <summary>
        /// Under Mono the in-process listener exists from the start, so nothing is queued.
        /// Elsewhere, notifications queue until SetInProcessListener is called.
        /// </summary>
        UINotifier()
        {
            if(SFSUtils.IsMono)
            {
                _inProcessListener = new MacListener();
            }
        }
        
        class MacListener : INotificationListener
        {
	        public void ReceiveEngineNotification(Notification notification, uint? jobId)
			{
                EmbeddedComm_Engine.SendNotification (notification);
			}
        }

        /// <summary>
        /// IPC handlers receive a notification only after PostDirect has handed it to an in-process
        /// listener.
        /// </summary>
        public void Post(Notification notif)
        {
            if (PostDirect(notif))
            {
                PostIpc(notif);
            }
        }

        bool PostDirect(Notification notif)
        {
            // The field is read once without the lock and checked again under the lock.
            // SetInProcessListener sets the listener and drains the queue under that same lock, so
            // a notification is either seen by the new listener or queued before the drain, never
            // left in the queue.
            INotificationListener inProcessListener = _inProcessListener;
            if (inProcessListener == null)
            {
                lock (_lock)
                {
                    if (_inProcessListener == null)
                    {
                        _unsentNotifications.Add(notif);
                        return false;
                    }

                    inProcessListener = _inProcessListener;
                }
            }

            // notif.Job?.Id passes a null job id when no job is attached.
            Task.Run(() => inProcessListener.ReceiveEngineNotification(notif, notif.Job?.Id));
            return true;
        }

        void PostIpc(Notification notif)
        {
            List<NotificationHandler> listeners;
            lock(_lock)
            {
                // A snapshot of the set is taken so that sending happens outside the lock while
                // handlers are added or removed.
                listeners = new List<NotificationHandler>(_ipcListeners);
            }

            // Send the notifications on a background thread    
            Task.Run(() => {              
                foreach (var listener in listeners)
                {
                    SfResult result = listener.SendNotification(notif);             
                    if (result != SfResult.Success)      
                    {
                        lock(_lock)
                        {
                            // The failing handler is only removed from the set; it is not disposed
                            // here.
                            _ipcListeners.Remove(listener);
                        }
                    }


                }
            });
        }
        
        public void SetInProcessListener(INotificationListener listener)
        {
            List<Notification> inProcNotifications;
            lock (_lock)
            {
                _inProcessListener = listener;
                // The queue is copied and cleared under the lock, then replayed outside it. If the
                // new listener is null, the replayed notifications are queued again.
                inProcNotifications = new List<Notification>(_unsentNotifications);

                _unsentNotifications.Clear();
            }

            // Send notifications which were posted before listener set up
            foreach (Notification notif in inProcNotifications)
            {
                Post(notif);
            }
        }

        public void AddIpcListener(NotificationHandler listener)
        {
            lock (_lock)
            {
                _ipcListeners.Add(listener);
            }
        }

        /// <summary>
        /// The handlers are dropped from the set without being disposed.
        /// </summary>
        public void ClearIpcListeners()
        {
            lock (_lock)
            {
                this._ipcListeners.Clear();
            }
        }
    }

    public interface INotificationListener
    {
        void ReceiveEngineNotification(Notification notification, uint? jobId);
    }

}

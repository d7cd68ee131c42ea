/*
 * Keeps Windows from shutting down quietly while sync actions are pending. Each PendingActionEvent
 * adds or removes an action id in a set. When the set goes from empty to non-empty, a shutdown
 * block reason is registered on the window handle, and when it empties again the reason is
 * removed. A manual-reset event mirrors this state so that Wait can hold a caller until pending
 * work is flushed, for at most 60 seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRixSync.Monitor.Properties;
using JalvaRa.Diagnostics;
using SyncCommon.Events.Models.Actions;
using SyncCommon.Events.Utilities.Wpf;

namespace Obrotro.MeldaRixSync.Monitor
{
    internal class ShutdownBlocker
    {
        /// <summary>
        /// Serializes the event handlers so that set changes and create or destroy calls never
        /// interleave.
        /// </summary>
        private readonly object _entryPointLock = new object();
        private readonly TimeSpan _unblockingEventTimeout = TimeSpan.FromSeconds(60);

        private IntPtr _handle;
        private ISyncEventService _eventService;
        /// <summary>
        /// Ids of actions still pending; adding a duplicate or removing an unknown id returns false
        /// and changes nothing.
        /// </summary>
        private HashSet<ulong> _pendingActions;
        /// <summary>
        /// Starts signaled, meaning nothing blocks shutdown, and is reset while a block reason is
        /// in place.
        /// </summary>
        private ManualResetEvent _shutdownUnblockingEvent;

        /// <summary>
        /// Set inside the UI-thread callbacks from the result of the Windows call, so a failed
        /// create leaves it false and the next new pending id tries again.
        /// </summary>
        internal bool BlockingReasonCreated { get; private set; }

        internal ShutdownBlocker(IntPtr handle, ISyncEventService eventService)
        {
            _handle = handle;
            _eventService = eventService;
            _pendingActions = new HashSet<ulong>();
            _shutdownUnblockingEvent = new ManualResetEvent(true);

            // Subscribing in the constructor means events may arrive as soon as the object exists.
            _eventService.Subscribe(
                new SyncEventHandler<PendingActionEvent>(HandlePendingAction));
        }

        private void HandlePendingAction(PendingActionEvent pendingActionEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            lock (_entryPointLock)
            {
                try
                {
                    // True only when the set actually changed, so repeated events for the same id
                    // do not refresh the block.
                    bool shutdownBlockingRequestChanged =
                        pendingActionEvent.IsPending ?
                            _pendingActions.Add(pendingActionEvent.ActionId) :
                            _pendingActions.Remove(pendingActionEvent.ActionId);

                    if (shutdownBlockingRequestChanged)
                        RefreshShutdownBlock();
                }
                catch (Exception e)
                {
                    trace.Except(e);
                }
                finally
                {
                    trace.Exit();
                }
            }
        }

        private void RefreshShutdownBlock()
        {
            // Acts only on transitions between zero and non-zero pending actions; further adds or
            // removals leave the block as it is.
            if (_pendingActions.Count > 0)
            {
                if (!BlockingReasonCreated)
                { 
                    CreateBlockingReason();
                    _shutdownUnblockingEvent.Reset();
                }
            }
            else
            {
                if (BlockingReasonCreated)
                {
                    DestroyBlockingReason();
                    _shutdownUnblockingEvent.Set();
                }
            }
        }

        private void CreateBlockingReason()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            trace.Log("Creating shutdown blocking reason (new data in prime)");
            // Routed through InvokerOnUiThread because the block reason is tied to the window and
            // must be set from the thread that created it.
            Utilities.InvokerOnUiThread.RunMainThreadCandidate(() =>
                {
                    BlockingReasonCreated = ShutdownBlockReasonCreate(_handle, Resources.SavingData);
                    if (!BlockingReasonCreated)
                        trace.Error("Creation of the shutdown blocking reason failed");
                });
            trace.Exit();
        }

        private void DestroyBlockingReason()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            trace.Log("Destroying shutdown blocking reason (new data in prime is flushed)");
            Utilities.InvokerOnUiThread.RunMainThreadCandidate(() =>
            {
                // ShutdownBlockReasonDestroy returns true on success, so the flag is cleared only
                // when the removal worked.
                BlockingReasonCreated = !ShutdownBlockReasonDestroy(_handle);
                if (BlockingReasonCreated)
                    trace.Error("Destroying of the shutdown blocking reason failed");
            });
            trace.Exit();
        }

        internal void Wait()
        {
            // Returns after at most 60 seconds even if actions are still pending, and the result
            // of WaitOne is ignored.
            _shutdownUnblockingEvent.WaitOne(_unblockingEventTimeout);
        }

        #region PInvoke
        /// <summary>
        /// user32 call that shows the given text to the user as the reason this window is blocking
        /// shutdown.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string pwszReason);
        [DllImport("user32.dll")]
        static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);
        #endregion PInvoke
    }
}

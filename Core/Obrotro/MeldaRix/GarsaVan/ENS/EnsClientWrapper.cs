/*
 * Keeps one ENS subscription client alive, subscribed to a remembered set of folders, and forwards
 * the change events it delivers. The constructor starts VerifyLoop. Each time the loop wakes, it
 * reports the connection state. When no client exists or the current one has been offline too
 * long, it builds and initializes a new client, swaps it in and replays every remembered folder
 * onto it. Subscribe and Unsubscribe edit that set under the lock and act on the current client,
 * or leave the work to the loop when there is none. A failed operation clears the client it used
 * so the loop rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.Sync.Service.Authentication;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Ens.Client;
using JalvaRa;
using JalvaRa.Diagnostics;
using SyncCommon.Network;
using SyncCommon.Settings;
using SyncCommon.SyncEngine.ENS;
using SyncCommon.Utils;
using ApiEnsEventType = MeldaRix.Api.Client.Models.EnsEventType;
using EnsEvent = MeldaRix.Ens.Client.EnsEvent;

namespace Obrotro.MeldaRix.GarsaVan.ENS
{
    internal class EnsClientWrapper : IDisposable
    {
        /// <summary>
        /// Raised synchronously inside the client's event callback, and only for non-null events
        /// whose originator is not this device.
        /// </summary>
        public event EventHandler<EnsEvent> EventReceived;

        /// <summary>
        /// Initialize, and each subscribe or unsubscribe attempt, run on the thread pool, and the
        /// wait is bounded by WithTimeout with this many seconds.
        /// </summary>
        private const int initializeTimeoutSeconds = 10;
        private const int subscribeTimeoutSeconds = 10;
        /// <summary>
        /// Passed as the retry count to TaskExtensions.WithRetry for each subscribe or unsubscribe.
        /// </summary>
        private const int subscribeRetries = 2;
        /// <summary>
        /// Longest sleep of VerifyLoop between passes when nothing signals it.
        /// </summary>
        private const int verifyIntervalSeconds = 60;
        /// <summary>
        /// A client not connected for longer than this, measured from ensClientOfflineBegin, is
        /// replaced; exactly five minutes is not enough.
        /// </summary>
        private const int resetClientAfterOfflineMinutes = 5;

        /// <summary>
        /// Guards ensClient, subscribedFolders and ensClientOfflineBegin, which are touched by the
        /// verify loop, by public callers and by client callbacks.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Folders the caller wants watched, kept even while no client exists and replayed onto
        /// every new client; the comparer makes ids differing only in letter case a single entry.
        /// </summary>
        private readonly HashSet<string> subscribedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly IMeldaRixClientProvider sfClientProvider;
        private readonly ILogger sfClientLogger;

        /// <summary>
        /// Set by Subscribe when there is no client, by network recovery and by Dispose, to wake
        /// VerifyLoop before its 60 second delay ends.
        /// </summary>
        private readonly AutoResetSignal signal = new AutoResetSignal();
        /// <summary>
        /// Generated once per wrapper and given to every SubscriptionClient it creates, so
        /// replacement clients keep the same id.
        /// </summary>
        private readonly Guid ensClientId = System.Guid.NewGuid();
        private readonly IAvailabilityMonitor networkAvailabilityMonitor;
        private readonly SelfInducedEventDetector selfInducedEventDetector;
	    private readonly SyncEngineService _syncEngineService;

	    /// <summary>
	    /// Status codes that blame the folder rather than the client; OnSubscriptionFailed handles
	    /// NotFound per folder and disposes the client for any other code.
	    /// </summary>
	    private static readonly List<HttpStatusCode> FolderSpecificHttpStatusCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.NotFound
        };

        /// <summary>
        /// The active client, or null before the first one is built or after a failed one is
        /// cleared; replaced only under locker.
        /// </summary>
        private SubscriptionClient ensClient;
        /// <summary>
        /// Local time at which the active client was first seen not connected, null while
        /// connected; set and cleared by both NeedNewClient and OnConnectionStateChanged.
        /// </summary>
        private DateTime? ensClientOfflineBegin;
        /// <summary>
        /// Checked by VerifyLoop at the top of each pass and after each wake, so the loop ends once
        /// Dispose runs.
        /// </summary>
        private bool disposed;

	    public EnsClientWrapper(
	        IMeldaRixClientProvider sfClientProvider,
	        IAvailabilityMonitor networkAvailabilityMonitor,
	        ILogger sfClientLogger,
            SelfInducedEventDetector selfInducedEventDetector, 
            SyncEngineService syncEngineService)
        {
            this.sfClientProvider = sfClientProvider;
	        this.sfClientLogger = sfClientLogger;
            this.selfInducedEventDetector = selfInducedEventDetector;
            this.networkAvailabilityMonitor = networkAvailabilityMonitor;
	        _syncEngineService = syncEngineService;
            // Removed again in Dispose; lets a network recovery wake the loop at once.
            networkAvailabilityMonitor.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
			// Started without awaiting; its first pass waits for a signal or 60 seconds, so no
			// client exists until Subscribe, network recovery or the delay wakes it.
			VerifyLoop();
        }

        private async Task VerifyLoop()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);
            // Kept across passes and replaced only after it completes, so a Set that arrives while
            // the loop is busy makes the next wait return at once.
            var signaled = signal.Wait();

            while (!disposed)
            {
                try
                {
                    // A delay that wins leaves the signal task pending for the next pass.
                    var result = await Task.WhenAny(signaled, Task.Delay(TimeSpan.FromSeconds(verifyIntervalSeconds)));

                    if (result == signaled)
                    {
                        signaled = signal.Wait();
                    }

                    if (disposed)
                    {
                        break;
                    }

                    // Runs on every wake, even when no new client is needed, so the detector keeps
                    // getting a current connected or disconnected state.
                    ReportConnectionState();

                    if (!NeedNewClient())
                    {
                        continue;
                    }

                    trace.Log(FunctionTraceLevel.Verbose, "Attempting to create new ENS client");

                    SubscriptionClient newEnsClient;

                    // Fails without throwing when the network or the client provider is
                    // unavailable; the loop then waits for the next wake.
                    if (!TryCreateEnsClient(out newEnsClient))
                    {
                        trace.Log(FunctionTraceLevel.Verbose, "Could not create ENS client");
                        continue;
                    }

                    try
                    {
                        trace.Log("Initializing new ENS client");
                        // The new client is initialized before it replaces the old one, so a
                        // failure here leaves the current client and its subscriptions untouched.
                        await InitializeEnsClient(newEnsClient);
                    }
                    catch (Exception e)
                    {
                        trace.Error("ENS client initialization failed");
                        trace.Except(e);
                        // The new client was never published, so nothing else holds it and it is
                        // disposed here.
                        newEnsClient.Dispose();
                        continue;
                    }

                    trace.Log("Setting new ENS client active");
                    List<string> foldersToSubscribe;
                    SubscriptionClient oldClient;

                    // Snapshot and swap share one lock, so a racing Subscribe either lands in the
                    // snapshot or captures the new client.
                    lock (locker)
                    {
                        foldersToSubscribe = new List<string>(subscribedFolders);
                        oldClient = ensClient;
                        ensClient = newEnsClient;
                    }

                    trace.Log("Subscribing to folders with new ENS client");
                    // Disposed after the swap, so an operation still failing on the old client
                    // finds it inactive, and DisposeEnsClient leaves the new one alone.
                    oldClient?.Dispose();

                    // Folders are subscribed one after another; a failure disposes newEnsClient
                    // through PerformActionOrResetClient, and a later pass builds another client.
                    foreach (var folder in foldersToSubscribe)
                    {
                        Action action = () =>
                        {
                            newEnsClient.Subscribe(folder, ApiEnsEventType.ItemCreated | ApiEnsEventType.ItemRenamed | ApiEnsEventType.ItemMoved, true);
                        };

                        await PerformActionOrResetClient(action, newEnsClient, folder, "Subscribe");
                    }
                }
                catch (Exception e)
                {
                    // Any unexpected exception ends only this pass; the loop keeps running until
                    // disposed.
                    trace.Error("Exception on verify loop! ignoring");
                    trace.Except(e);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// True with no client, false while connected (clearing the offline start), otherwise true
        /// once offline longer than five minutes. E.g. first seen disconnected at 10:00: a check at
        /// 10:01 gives 1 minute and false, one at 10:06 gives 6 minutes and true.
        /// </summary>
        private bool NeedNewClient()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                lock (locker)
                {
                    if (ensClient == null)
                    {
                        return true;
                    }

                    // A null State counts as disconnected.
                    if (ConnectionStateToConnectedBool(ensClient.State ?? Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected))
                    {
                        if (ensClientOfflineBegin != null)
                        {
                            ensClientOfflineBegin = null;
                        }

                        return false;
                    }

                    if (ensClientOfflineBegin == null)
                    {
                        // The first offline sighting starts the clock, so this call itself
                        // measures about zero and returns false.
                        ensClientOfflineBegin = DateTime.Now;
                    }

                    var offlineDuration = DateTime.Now - ensClientOfflineBegin.Value;
                    TimeSpan resetClientAfter = TimeSpan.FromMinutes(resetClientAfterOfflineMinutes);
                    trace.Log($"ENS client offline for {offlineDuration}; client reset after {resetClientAfter}");

                    return offlineDuration > resetClientAfter;
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Connected is the only state mapped to true; any value outside the four listed throws
        /// ArgumentException, which callers let propagate.
        /// </summary>
        private static bool ConnectionStateToConnectedBool(Microsoft.AspNet.SignalR.Client.ConnectionState state)
        {
            switch (state)
            {
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Connected:
                    return true;
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting:
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting:
                case Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected:
                    return false;
                default:
                    throw new ArgumentException($"Unexpected {nameof(Microsoft.AspNet.SignalR.Client.ConnectionState)} value {state}");
            }
        }

        /// <summary>
        /// Reads the state under the lock and reports Disconnected when there is no client.
        /// </summary>
        private void ReportConnectionState()
        {
            Microsoft.AspNet.SignalR.Client.ConnectionState state;

            lock (locker)
            {
                state = ensClient?.State ?? Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected;
            }

            var connected = ConnectionStateToConnectedBool(state);
            selfInducedEventDetector.UpdateConnectionState(connected ? EnsConnectionState.Connected : EnsConnectionState.Disconnected);
        }

        /// <summary>
        /// Returns an uninitialized client; the caller must initialize it and owns its disposal.
        /// </summary>
        private bool TryCreateEnsClient(out SubscriptionClient ensClient)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Detailed);
            try
            {
                if (!networkAvailabilityMonitor.NetworkAvailable)
                {
                    trace.Log("Can't create ENS client, network unavailable");
                    ensClient = null;
                    return false;
                }

	            IInternalMeldaRixClient sfClient;
	            if (!sfClientProvider.TryGet(out sfClient))
	            {
		            trace.Log("Can't create ENS client, MeldaRixClient unavailable");
		            ensClient = null;
		            return false;
	            }

                trace.Log("Creating new ENS client instance");
                // Every client gets the shared ensClientId and the same logger.
                ensClient = new SubscriptionClient(ensClientId.ToString(), sfClient, sfClientLogger);

                return true;
            }
            finally
            {
                trace.Exit();
            }
        }

        private async Task InitializeEnsClient(SubscriptionClient uninitializedEnsClient)
        {
            // Initialize is synchronous, so it runs on the thread pool; any failure surfaces to
            // VerifyLoop, which disposes the client.
            var task = Task.Run(() => uninitializedEnsClient.Initialize(EnsClientConfig()));
            await task.WithTimeout(TimeSpan.FromSeconds(initializeTimeoutSeconds));
        }

        /// <summary>
        /// The client receives its callbacks under the single SubscriberCallbacks key.
        /// </summary>
        private Dictionary<string, object> EnsClientConfig()
        {
            return new Dictionary<string, object>
            {
                { "SubscriberCallbacks", EnsClientCallbacks() },
            };
        }

        /// <summary>
        /// Wires every client callback to a handler here; several of them only trace entry and
        /// exit.
        /// </summary>
        private SubscriberCallbacks EnsClientCallbacks()
        {
            return new SubscriberCallbacks
            {
                ConnectionStateChangedCallback = OnConnectionStateChanged,
                EventNotificationCallback = OnEnsEventReceived,
                AuthenticationFailedCallback = OnAuthenticationFailed,
                DisableCallback = OnEnsDisabled,
                MissedEventCallback = OnMissedEvent,
                ReconnectMissedEventCallback = OnReconnectMissed,
                SubscriberConfigurationChangeCallback = OnSubscriberConfigurationChange,
                SubscriptionFailedCallback = OnSubscriptionFailed,
                SubscriptionResetCallback = OnSubscriptionReset
            };
        }

        /// <summary>
        /// Adds the folder to the desired set and subscribes it on the current client if one
        /// exists. A folder already in the set, compared ignoring case, returns without doing
        /// anything.
        /// </summary>
        public void Subscribe(string folderId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);
            try
            {
                trace.Log($"New subscribe request for {folderId}");
                SubscriptionClient subscribeClient;
                lock (locker)
                {
                    if (subscribedFolders.Contains(folderId))
                    {
                        trace.Log($"Already present in subscribe list {folderId}");
                        return;
                    }

                    subscribedFolders.Add(folderId);
                    // Captured inside the lock, so a later swap does not change which client this
                    // call uses.
                    subscribeClient = ensClient;
                }

                if (subscribeClient == null)
                {
                    trace.Log("No ENS client available to subscribe, queued subscription request");
                    // subscribedFolders.Add must precede signal.Set to avoid a race. Otherwise the
                    // verify loop might miss subscribing to this folder, e.g.
                    //
                    // -1: verify loop sees empty subscribedFolders
                    //  0: Subscribe locks, adds folderId, releases
                    //  1: verify loop locks, sets ensClient null, releases
                    //  2: verify loop subscribes to subscribedFolders, which does NOT contain folderId
                    //  3: verify loop loops
                    //  4: verify loop sees null ensClient
                    //  5: verify loop goes back to sleep
                    signal.Set();
                    return;
                }

                Action action = () =>
                {
                    subscribeClient.Subscribe(folderId, ApiEnsEventType.ItemCreated | ApiEnsEventType.ItemRenamed | ApiEnsEventType.ItemMoved, true);
                };

                // Not awaited, so Subscribe returns before the subscription finishes; a failure is
                // logged and resets the client instead of reaching the caller.
                PerformActionOrResetClient(action, subscribeClient, folderId, "Subscribe");
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Removes the folder from the desired set first, so later client rebuilds skip it, then
        /// unsubscribes on the current client if one exists.
        /// </summary>
        public void Unsubscribe(string folderId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);
            try
            {
                trace.Log($"New unsubscribe request for {folderId}");
                SubscriptionClient subscribeClient;
                lock (locker)
                {
                    if (!subscribedFolders.Contains(folderId))
                    {
                        trace.Log($"Not present in subscribe list {folderId}");
                        return;
                    }

                    subscribedFolders.Remove(folderId);
                    subscribeClient = ensClient;
                }

                if (subscribeClient == null)
                {
                    trace.Log("No ENS client available to unsubscribe, removed subscription request");
                    // subscribedFolders.Remove is enough, the client task will see this and won't subscribe later
                    return;
                }

                Action action = () =>
                {
                    subscribeClient.UnSubscribe(folderId);
                };

                // Also not awaited; a failure disposes the client, and the rebuilt client never
                // subscribes this folder because it is already out of the set.
                PerformActionOrResetClient(action, subscribeClient, folderId, "Unsubscribe");
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Clears and disposes the client only if it is still the active one; a client VerifyLoop
        /// already replaced was disposed there and is left alone.
        /// </summary>
        private void DisposeEnsClient(SubscriptionClient subscribeClient)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            {
                var isFaultyClient = false;

                lock (locker)
                {
                    if (ensClient == subscribeClient)
                    {
                        ensClient = null;
                        isFaultyClient = true;
                    }
                }

                if (isFaultyClient)
                {
                    trace.Error("Cleared faulty ENS client");
                    subscribeClient.Dispose();
                }
            }

            trace.Exit();
        }
        
        /// <summary>
        /// Each attempt runs the synchronous action on the thread pool under a 10 second
        /// WithTimeout, and the attempt is handed to WithRetry with a retry count of 2.
        /// </summary>
        private static async Task PerformAction(Action action)
        {
            await TaskExtensions.WithRetry(
                    () => Task.Run(action).WithTimeout(TimeSpan.FromSeconds(subscribeTimeoutSeconds)),
                    subscribeRetries);
        }

        /// <summary>
        /// ObjectDisposedException means the client was disposed elsewhere and is only logged. Any
        /// other exception clears the client, so VerifyLoop finds ensClient null, builds a new one
        /// and resubscribes the whole set.
        /// </summary>
        private async Task PerformActionOrResetClient(Action action, SubscriptionClient subscribeClient, string folderId,
            string actionName)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);
            try
            {
                trace.Log($"Attempting {actionName} for {folderId}");
                await PerformAction(action);
            }
            catch (ObjectDisposedException)
            {
                trace.Log($"{actionName} for {folderId} failed because ENS client was disposed by another thread.");
            }
            catch (Exception e)
            {
                trace.Error($"ENS {actionName} for {folderId} failed");
                trace.Except(e);
                DisposeEnsClient(subscribeClient);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// A connect clears the offline clock; the first non-connected state starts it, and an
        /// earlier start is never moved forward.
        /// </summary>
        private void OnConnectionStateChanged(Microsoft.AspNet.SignalR.Client.ConnectionState newConnectionState)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                trace.Log($"{newConnectionState}");

                var connected = ConnectionStateToConnectedBool(newConnectionState);

                lock (locker)
                {
                    if (connected)
                    {
                        trace.Log("Cleared offline duration");
                        ensClientOfflineBegin = null;
                    }
                    else if (ensClientOfflineBegin == null)
                    {
                        trace.Log($"Counting offline duration from {DateTime.Now} (resetting ENS client after {TimeSpan.FromMinutes(resetClientAfterOfflineMinutes)})");
                        ensClientOfflineBegin = DateTime.Now;
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// True only when the event's originator and this device's ENS id are both non-empty and
        /// equal ignoring case.
        /// </summary>
        private static bool IsSelfInducedEvent(EnsSubscriptionEvent ensEvent)
        {
            return !string.IsNullOrEmpty(ensEvent.OriginatorDeviceId)
                   && !string.IsNullOrEmpty(Settings.Device.EnsDeviceId)
                   && ensEvent.OriginatorDeviceId.Equals(Settings.Device.EnsDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Events reach the detector before the self-induced check, so it also sees this device's
        /// own changes; only the rest reach EventReceived.
        /// </summary>
        private void OnEnsEventReceived(EnsSubscriptionEvent ensEvent)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                if (ensEvent == null)
                {
                    return;
                }

                ReportPossibleSelfInducedEvent(ensEvent);

                if (IsSelfInducedEvent(ensEvent))
                {
                    trace.Log(FunctionTraceLevel.Normal, $"Self Induced ENS event {ensEvent.EventType} : {ensEvent.Path}. Skipping");
                    return;
                }

				EventReceived?.Invoke(this, ensEvent);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Events whose Instance does not yield a file or folder id are not reported.
        /// </summary>
        private void ReportPossibleSelfInducedEvent(EnsEvent ensEvent)
        {
            if (!ensEvent.TryToSyncEvent(out ReceivedEnsEvent receivedEvent))
            {
                return;
            }

            selfInducedEventDetector.Received(receivedEvent);
        }

        /// <summary>
        /// Only a return of the network wakes the loop; a loss is left to the client state checks.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, bool networkAvailable)
        {
            if (networkAvailable)
            {
                signal.Set();
            }
        }

        private void OnSubscriptionReset()
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose).Exit();
        }

        /// <summary>
        /// False for a null code, so failures without a status take the client-disposal path.
        /// </summary>
        private bool IsFailureFolderSpecific(HttpStatusCode? httpStatusCode)
        {
            return httpStatusCode.HasValue && FolderSpecificHttpStatusCodes.Contains(httpStatusCode.Value);
        }

        /// <summary>
        /// A NotFound failure is treated as the folder's fault, and any other or missing code as
        /// the client's.
        /// </summary>
        private void OnSubscriptionFailed(string folderId, EnsSubscriptionToken ensSubscriptionToken,
            HttpStatusCode? httpStatusCode)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);

            var log = $"Subscription failed {ensSubscriptionToken?.Id}: {folderId}";
            if (httpStatusCode != null) log += $": {httpStatusCode.Value}";
            trace.Log(log);

            if (IsFailureFolderSpecific(httpStatusCode))
            {
                trace.Log($"Status Code is folder specific");
                // With no sync job for the folder it is dropped from the set so later clients skip
                // it; otherwise each such job gets a SyncJobRootFolderNotFoundEvent and the folder
                // stays in the set.
                _syncEngineService.GetJobsByFolderId(folderId, out List<SyncJob> jobs);
                if (jobs.Count == 0)
                {
                    trace.Error($"No Job found for {folderId}, removing from subscribed folders list");
                    lock (locker)
                    {
                        subscribedFolders.Remove(folderId);
                    }
                }
                else
                {
                    trace.Log($"Publishing SyncJobRootFolderNotFoundEvent");
                    jobs.ForEach(j => _syncEngineService.PublishEvent(new SyncJobRootFolderNotFoundEvent(j.Id)));
                }
            } 
            else
            {
                trace.Log("Disposing of ENS client");
                SubscriptionClient subscribeClient;
                            
                lock (locker)
                {
                    // The field keeps its reference here; only the client object is disposed.
                    subscribeClient = ensClient;
                }

                subscribeClient?.Dispose();
            }
            trace.Exit();
        }

        private void OnSubscriberConfigurationChange(EnsSubscriberConfiguration obj)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose).Exit();
        }

        private void OnReconnectMissed(EnsSubscriptionToken arg1, long arg2)
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose).Exit();
        }

        /// <summary>
        /// Only logs the missed event's type and path; nothing is replayed.
        /// </summary>
        private void OnMissedEvent(EnsSubscriptionEvent arg1, long arg2)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal);
            {
                trace.Log($"Missed event: {arg1?.EventType} {arg1?.Path}");
            }

            trace.Exit();
        }

        private void OnEnsDisabled()
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal).Exit();
        }

        private void OnAuthenticationFailed()
        {
            FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal).Exit();
        }

        public void Dispose()
        {
            // A second call returns at once.
            if (disposed)
            {
                return;
            }

            disposed = true;
            networkAvailabilityMonitor.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // Wakes the verify loop so it checks disposed and ends, and ends the active client.
            signal.Set();
            // Disposed under the lock, and the field is set to null, so NeedNewClient and
            // Subscribe then see no client.
            lock (locker)
            {
                ensClient?.Dispose();
                ensClient = null;
            }
        }
    }
}

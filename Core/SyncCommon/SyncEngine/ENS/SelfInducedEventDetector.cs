using Obrotro.MeldaRix.GarsaVan.Extensions;
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// Detects ENS events that were induced by us and therefore should not be processed by the Sync app.
    /// </summary>
    public class SelfInducedEventDetector
    {
        /// <summary>
        /// Expected events are reported missed 15 minutes after the API call ended.
        /// </summary>
        private static readonly TimeSpan DefaultExpectedEventTimeout = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan DefaultConnectionStateTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Unmatched received events are kept an hour so a late Expect call can still match them.
        /// </summary>
        private static readonly TimeSpan DefaultReceivedEventTimeout = TimeSpan.FromHours(1);        

        /// <summary>
        /// Only create, update and delete are tracked; other event types are ignored on arrival.
        /// </summary>
        private static readonly List<EnsEventType> handledEventTypes = new List<EnsEventType>
        {
            EnsEventType.Create,
            EnsEventType.Update,
            EnsEventType.Delete
        };

        private List<ISelfInducedEventReporter> _reporters = new List<ISelfInducedEventReporter>();
        private EnsEventCollection<ExpectedEnsEvent> _expectedEvents;
        private EnsEventCollection<ReceivedEnsEvent> _receivedEvents;
        private EnsConnectionStateHistory _connectionStateHistory;
        private AutoResetEvent _signal = new AutoResetEvent(false);
        private object _lock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="SelfInducedEventDetector"/> class.
        /// </summary>
        /// <param name="reporters">Reporters for self-induced event match/miss.</param>
        /// <remarks>A logging reporter is always included, so we can track matches before adding a specialized reporter.</remarks>
        public SelfInducedEventDetector(params ISelfInducedEventReporter[] reporters) : 
            this(reporters
                .Concat(new List<ISelfInducedEventReporter>() { new SelfInducedEventLogger() }), 
                DefaultExpectedEventTimeout,
                DefaultReceivedEventTimeout,
                DefaultConnectionStateTimeout)
        { }

        internal SelfInducedEventDetector(
            IEnumerable<ISelfInducedEventReporter> reporters,
            TimeSpan expectedEventTimeout,
            TimeSpan receivedEventTimeout,
            TimeSpan connectionStateTimeout)
        {
            // The public constructor always appends a logger, so reporters are never empty through
            // it.
            _reporters.AddRange(reporters);
            _expectedEvents = new EnsEventCollection<ExpectedEnsEvent>(expectedEventTimeout);
            _receivedEvents = new EnsEventCollection<ReceivedEnsEvent>(receivedEventTimeout);
            _connectionStateHistory = new EnsConnectionStateHistory(connectionStateTimeout);

            // Start the asynchronous loop, on a thread of its own: it never ends, and a pool
            // thread held by it is one the pool lacks.
            Task.Factory.StartNew(MatchLoop, TaskCreationOptions.LongRunning);
        }       

        /// <summary>
        /// Report an API call we are expecting will cause some ENS events. It's ok to do this "late" since we know
        /// the parameters and the completion time for these API calls.
        /// </summary>
        /// <param name="expected"></param>
        public void Expect(ExpectedEnsEvent expected)
        {
            if (!handledEventTypes.Contains(expected.Action))
            {
                return;
            }

            lock (_lock)
            {
                _expectedEvents.Add(expected);
                // Setting inside the lock pairs each added event with a wake of the match loop.
                _signal.Set();
            }
        }

        /// <summary>
        /// Report we have received an ENS event.
        /// </summary>
        /// <param name="received"></param>
        public void Received(ReceivedEnsEvent received)
        {
            if (!handledEventTypes.Contains(received.Action))
            {
                return;
            }

            lock (_lock)
            {
                _receivedEvents.Add(received);
                _signal.Set();
            }
        }

        /// <summary>
        /// Report the current state of our ENS connection.
        /// </summary>
        public void UpdateConnectionState(EnsConnectionState connectionState)
        {
            lock (_lock)
            {
                // Times come from the local clock, the same one RemoveStale measures ages with.
                _connectionStateHistory.Update(connectionState, DateTimeOffset.Now);
            }
        }

        private void MatchLoop()
        {
            while (true)
            {
                try
                {
                    // The one-minute timeout makes stale cleanup run even when no new events
                    // arrive.
                    _signal.WaitOne(TimeSpan.FromMinutes(1));
                    Match();
                }
                catch
                {
                    // If any exception is thrown from Match(), we should still call Match() again to find matches.
                }
            }
        }


        // We expect collections to be small enough that O(n^2) performance is not an issue. If this becomes
        // a problem, use a more efficient algorithm for finding matches.
        // Race condition: If a self-induced event is received before cleanup...
        //                 It will be set aside until matched, then cleaned up after the timeout. 
        // Match algorithm:
        // for each expected event
        //   if there is at least one received event for the same item & event type
        //     then mark the event validated and remove it from the expected list
        // after pass is complete
        // for each expected event
        //   if the event is older than the timeout
        //     then report to all reporters that an echo took longer than expected and remove the event
        //
        // This could have keyed on EventId, but sometimes we are receiving events with EventId equal to the thread-id
        // of the API thread, which is the thread id of all our self induced events (not rev, not useful for detection).
        // Therefore, we are just using the ItemId plus event-type as the key and ignoring EventId altogether.
        //
        // Some might argue that we should key on ReceivedLinkId and C/UD instead of ItemId and event type, however, the 
        // ReceivedLinkId seems to be changing on us for some operations, even when a sync engine originated the request. 
        internal void Match()
        {
            lock (_lock)
            {
                var matchedEvents = new List<ExpectedEnsEvent>();

                // First pass - remove matches
                foreach (var expectedEvent in _expectedEvents.AllEvents())
                {
                    List<ReceivedEnsEvent> matching;
                    if (_receivedEvents.TryMatch(expectedEvent, out matching))
                    {
                        // Only one received event is consumed per expected event, so two identical
                        // calls need two echoes.
                        var fullMatch = matching.First();
                        foreach (var report in _reporters)
                        {
                            report.ReportMatchedEvent(expectedEvent, fullMatch);
                        }

                        matchedEvents.Add(expectedEvent);
                        _receivedEvents.Remove(fullMatch);
                    }
                }

                // Removal is deferred because the expected collection is being enumerated above.
                matchedEvents.ForEach(ev => _expectedEvents.Remove(ev));

                // Second pass - report unmatched self-induced API calls
                foreach (var expectedEvent in _expectedEvents.RemoveStale())
                {
                    // Get the connection state during the API time range. We don't know when the ENS stream breaks
                    // down, so use the connection state at the beginning of the API call, knowing that's not exactly
                    // accurate. We want to report missing events while we know the stream is down.
                    EnsConnectionState state;
                    // Uses the last state recorded at or before the call start; no history counts
                    // as not connected.
                    if (!_connectionStateHistory.TryGetConnectionState(expectedEvent.ApiCallStarted, out state))
                    {
                        state = EnsConnectionState.EnsNotConnected;
                    }

                    foreach (var report in _reporters)
                    {
                        report.ReportMissedEvent(expectedEvent, state);
                    }
                }

                // Third pass - don't match anymore but clear any old ones or we will leak memory.
                _receivedEvents.RemoveStale();

                // Fourth pass - just remove the stale historical data.
                _connectionStateHistory.RemoveStale();

                // Fifth pass - clean up the memory we used to return what matched
                matchedEvents.Dispose();
            }
        }

        /// <summary>
        /// Key for matching; item ids compare without regard to case, so "AB" and "ab" fall under
        /// one key.
        /// </summary>
        private class ItemIdAndEventType : IEquatable<ItemIdAndEventType>
        {
            public string ItemId { get; private set; }
            public EnsEventType EventType { get; private set; }
            private int hash;

            public ItemIdAndEventType(string itemId, EnsEventType eventType)
            {
                ItemId = itemId.ToLower();
                EventType = eventType;
                // The hash is computed once since both fields are read-only after construction.
                hash = new { ItemId, EventType }.GetHashCode();
            }

            public bool Equals(ItemIdAndEventType other)
            {
                return this.ItemId.Equals(other.ItemId) && this.EventType.Equals(other.EventType);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ItemIdAndEventType))
                    return false;

                return Equals(obj as ItemIdAndEventType);
            }

            public override int GetHashCode()
            {
                return hash;
            }
        }

        /// <summary>
        /// Groups events by item and type; one key can hold several pending events.
        /// </summary>
        private class EnsEventCollection<T> : Dictionary<ItemIdAndEventType, HashSet<T>> where T : EnsEvent
        {
            // Remove ExpiredEvents this long after expiration starts.
            private TimeSpan eventsExpireAfter;

            public EnsEventCollection(TimeSpan eventsExpireAfter)
            {
                this.eventsExpireAfter = eventsExpireAfter;
            }

            private ItemIdAndEventType Key(EnsEvent ev)
            {
                return new ItemIdAndEventType(ev.ItemId, ev.Action);
            }

            public void Add(T ev)
            {
                var key = Key(ev);
                HashSet<T> events;
                if (!this.TryGetValue(key, out events))
                {
                    events = new HashSet<T>();
                    this.Add(key, events);
                }

                events.Add(ev);
            }

            public bool Remove(T ev)
            {
                HashSet<T> events;
                if (!this.TryGetValue(Key(ev), out events))
                {
                    // Nothing to remove.
                    return false;
                }

                return events.Remove(ev);
            }

            /// <summary>
            /// Looks in this collection for existing entries that correspond to the event.
            /// </summary>
            public bool TryMatch<U>(U toMatch, out List<T> matching) where U : EnsEvent
            {
                // A key left with an empty set counts as no match.
                if (!this.TryGetValue(Key(toMatch), out HashSet<T> events) || events.Count == 0)
                {
                    matching = new List<T>();
                    return false;
                }
                else
                {
                    matching = new List<T>(events);
                    return true;
                }
            }

            /// <summary>
            /// Removes events whose expiration start is older than the timeout and returns them so
            /// missed calls can be reported.
            /// </summary>
            public List<T> RemoveStale()
            {
                var removeBefore = DateTimeOffset.Now - eventsExpireAfter;
                Func<T, bool> predicate = ev => ev.ExpirationStartsAt < removeBefore;

                List<T> removed = new List<T>();
                Dictionary<ItemIdAndEventType, HashSet<T>> updates = new Dictionary<ItemIdAndEventType, HashSet<T>>();

                foreach (var handlerAndEvents in this)
                {
                    // The set of events stored for this key...
                    var events = handlerAndEvents.Value;
                    // Keys with no stale events are left untouched to avoid rebuilding their sets.
                    if (!events.Any(predicate))
                    {
                        // ... but contains only fresh events.
                        continue;
                    }

                    // ... and also contains some stale events..
                    // Use this style of enumeration since we cannot modify a collection we are enumerating.
                    var organizedEvents = new HashSet<T>();
                    foreach (T ev in events)
                    {
                        if (predicate(ev))
                        {
                            removed.Add(ev);
                        }
                        else
                        {
                            organizedEvents.Add(ev);
                        }
                    }

                    updates.Add(handlerAndEvents.Key, organizedEvents);
                }

                foreach (var update in updates)
                {
                    this[update.Key] = update.Value;
                }

                // Keys emptied by earlier Remove calls are cleared here as well.
                RemoveEmpty();
                return removed;
            }

            private void RemoveEmpty()
            {
                // Use this style of enumeration since we cannot modify a collection we are enumerating.
                List<ItemIdAndEventType> removeThese = new List<ItemIdAndEventType>();
                foreach (var handlerAndEvents in this)
                {
                    if (handlerAndEvents.Value.Count == 0)
                    {
                        removeThese.Add(handlerAndEvents.Key);
                    }
                }

                foreach (var key in removeThese)
                {
                    this.Remove(key);
                }
            }

            public IEnumerable<T> AllEvents()
            {
                return this.Values.SelectMany(eventList => eventList);
            }
        }

        /// <summary>
        /// Connection states in arrival order, so times are expected to increase along the queue.
        /// </summary>
        private class EnsConnectionStateHistory
        {
            private struct ConnectionStateAtTime
            {
                public EnsConnectionState ConnectionState;
                public DateTimeOffset Time;
            }

            private Queue<ConnectionStateAtTime> _history;
            private TimeSpan _connectionStateRetention;

            public EnsConnectionStateHistory(TimeSpan connectionStateRetention)
            {
                _history = new Queue<ConnectionStateAtTime>();
                _connectionStateRetention = connectionStateRetention;
            }
            
            public void Update(EnsConnectionState connectionState, DateTimeOffset currentAsOf)
            {
                _history.Enqueue(new ConnectionStateAtTime { ConnectionState = connectionState, Time = currentAsOf });
            }

            /// <summary>
            /// Look up the connection state at the specified time.
            /// </summary>
            /// <param name="time"></param>
            /// <param name="connectionState"></param>
            /// <returns>True if sufficient data was present to determine what connection state was at the specified time.</returns>
            public bool TryGetConnectionState(DateTimeOffset time, out EnsConnectionState connectionState)
            {
                EnsConnectionState? found = null;

                foreach (ConnectionStateAtTime item in _history)
                {
                    // Relies on the ascending order; the scan stops at the first later entry.
                    if (item.Time > time)
                    {
                        break;
                    }

                    found = item.ConnectionState;
                }

                connectionState = found ?? EnsConnectionState.EnsNotConnected;
                return found != null;
            }

            public void RemoveStale()
            {
                var removeBefore = DateTimeOffset.Now - _connectionStateRetention;

                // Only the oldest entries are dropped, which again relies on the ascending order.
                while (_history.Count > 0 && _history.Peek().Time < removeBefore)
                {
                    _history.Dequeue();
                }
            }            
        }
    }
}

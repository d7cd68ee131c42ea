// Stand-in for the maker's change notification client (ENS, over SignalR in the SDK). It reads
// the local cloud store's change journal and reports, for each subscribed folder, the changes
// below it that another device made, through the SubscriberCallbacks it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.LocalCloud;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using Microsoft.AspNet.SignalR.Client;

namespace MeldaRix.Ens.Client
{
    public class SubscriptionClient : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

        private readonly IInternalMeldaRixClient _client;
        private readonly ILogger _logger;
        private readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        private readonly object _lock = new object();
        private SubscriberCallbacks _callbacks;
        private Timer _timer;
        private long _lastSequence;
        private string _deviceId;
        private int _polling;

        public SubscriptionClient(string clientId, IInternalMeldaRixClient client, ILogger logger)
        {
            _client = client;
            _logger = logger;
        }

        public ConnectionState? State { get; private set; }

        /// <summary>
        /// Takes the callbacks ("SubscriberCallbacks") and connects: changes made from now on are
        /// reported.
        /// </summary>
        public void Initialize(Dictionary<string, object> parameters)
        {
            _callbacks = (SubscriberCallbacks)parameters["SubscriberCallbacks"];
            SetState(ConnectionState.Connecting);
            var request = JournalRequest();
            _lastSequence = request.Store.LastChange(request);
            SetState(ConnectionState.Connected);
            _timer = new Timer(state => Poll(), null, PollInterval, PollInterval);
        }

        /// <summary>
        /// Subscribes to the changes of these types below the folder (or only in it, without
        /// recursive); a folder the cloud does not have is reported to SubscriptionFailedCallback.
        /// </summary>
        public void Subscribe(string folderId, EnsEventType eventTypes, bool recursive)
        {
            var query = (Query<EnsSubscriptionToken>)_client.Items.Subscribe(_client.Items.GetAlias(folderId), new EnsSubscriptionRequest());
            EnsSubscriptionToken token;
            try
            {
                token = query.Execute();
            }
            catch (ODataException e)
            {
                _callbacks.SubscriptionFailedCallback?.Invoke(folderId, null, e.Code);
                return;
            }

            lock (_lock)
            {
                string deviceId;
                _deviceId = query.Headers.TryGetValue(Request.DeviceIdHeader, out deviceId) ? deviceId : _deviceId;
                _subscriptions[folderId.ToKey()] = new Subscription { Token = token, EventTypes = eventTypes, Recursive = recursive };
            }
        }

        public void UnSubscribe(string folderId)
        {
            lock (_lock)
            {
                _subscriptions.Remove(folderId.ToKey());
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
            SetState(ConnectionState.Disconnected);
        }

        private Request JournalRequest()
        {
            return new Request((MeldaRixClient)_client, new Query(_client, new Uri(_client.BaseUri.AbsoluteUri.TrimEnd('/') + "/ens"), null));
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }

            try
            {
                var request = JournalRequest();
                foreach (var notice in request.Store.ChangesAfter(request, _lastSequence))
                {
                    _lastSequence = notice.Entry.Sequence;
                    Report(notice);
                }

                SetState(ConnectionState.Connected);
            }
            catch (WebAuthenticationException)
            {
                _callbacks.AuthenticationFailedCallback?.Invoke();
            }
            catch (Exception e)
            {
                _logger?.Warn(e, "ENS: the change journal cannot be read");
                SetState(ConnectionState.Reconnecting);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private void Report(ChangeNotice notice)
        {
            EnsEventType eventType;
            if (!Enum.TryParse(notice.Entry.EventType, out eventType))
            {
                return;
            }

            List<Subscription> matches;
            lock (_lock)
            {
                if (notice.Entry.DeviceId != null && string.Equals(notice.Entry.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                matches = _subscriptions.Values.Where(s => (s.EventTypes & eventType) != 0
                    && (s.Recursive ? notice.Folders.Contains(s.Token.EntityId) : notice.Folders.FirstOrDefault() == s.Token.EntityId)).ToList();
            }

            foreach (var subscription in matches)
            {
                _callbacks.EventNotificationCallback?.Invoke(new EnsSubscriptionEvent
                {
                    EventType = eventType,
                    Instance = _client.Items.GetAlias(notice.Entry.ItemId).AbsoluteUri,
                    Path = notice.Path,
                    OriginatorDeviceId = notice.Entry.DeviceId,
                    SubscriptionId = subscription.Token.Id,
                    EventCount = Interlocked.Increment(ref subscription.EventCount)
                });
            }
        }

        private void SetState(ConnectionState state)
        {
            if (State != state)
            {
                State = state;
                _callbacks.ConnectionStateChangedCallback?.Invoke(state);
            }
        }

        private class Subscription
        {
            public EnsSubscriptionToken Token;
            public EnsEventType EventTypes;
            public bool Recursive;
            public long EventCount;
        }
    }
}

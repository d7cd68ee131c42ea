/*
 * Builds the HTTP headers stamped onto outgoing API queries. A fixed device-ID header goes on
 * every query. Batches of one-time headers queued through EnqueueOneTimeHeaders, for example by
 * the ENS reporter from EnsReporter, are consumed at one batch per query. Queries whose metadata
 * implements IApiUsageMetadata also get sync-reason and root-folder-type headers. Both public
 * AddHeaders overloads route through one private AddHeaders that takes a callback, so plain and
 * typed queries share the same header logic. A single lock serializes access to the fixed list and
 * the one-time queue.
 */
using System;
using System.Collections.Generic;
using Obrotro.Sync.Service.Authentication;
using MeldaRix.Api.Client.Requests;
using static SyncCommon.Settings.Settings;
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.Sync.Service.Authentication
{
    public class ApiCallHeaders
    {
        private object _lock = new object();
        /// <summary>
        /// Built once per instance by the field initializer, so Device.EnsDeviceId is read when
        /// this object is constructed, not on each query.
        /// </summary>
        private readonly List<Header> _allQueryHeaders = new List<Header>
        {
            new Header
            {
                Name = EnsDeviceIdHeaderName,
                Value = Device.EnsDeviceId
            }
        };
        /// <summary>
        /// Each entry is one batch meant for exactly one query, and FIFO order sends batches out in
        /// the order they were enqueued.
        /// </summary>
        private Queue<List<Header>> _oneTimeHeaders = new Queue<List<Header>>();

        private const string SyncReasonHeaderName = "X-SF-SyncReason";
        private const string SyncFolderTypeHeaderName = "X-SF-SyncRootFolderType";

        private const string EnsEventMatchedHeaderName = "X-SF-SyncEnsEvent";
        private const string EnsEventConnectionHeaderName = "X-SF-SyncEnsConnection";
        private const string EnsEventDurationHeaderName = "X-SF-SyncEnsDuration";
        private const string EnsDeviceIdHeaderName = "X-SFAPI-DeviceId";


        /// <summary>
        /// Caps the number of pending batches; when no queries run, later reports push out the
        /// oldest ones instead of growing the queue.
        /// </summary>
        private const int MaxOneTimeHeaderQueueLength = 1000;

        /// <summary>
        /// The reason header is always present, and the folder-type header is added only when
        /// RootFolderType is non-null, so a query carries one or two usage headers.
        /// </summary>
        private static List<Header> ApiUsageHeaders(IApiUsageMetadata apiUsage)
        {
            var headers = new List<Header>
            {
                new Header
                {
                    Name = SyncReasonHeaderName,
                    Value = apiUsage.Reason.ToString()
                },
            };

            if (apiUsage.RootFolderType != null)
            {
                headers.Add(new Header
                {
                    Name = SyncFolderTypeHeaderName,
                    Value = apiUsage.RootFolderType.ToString(),
                });
            }

            return headers;
        }

        /// <summary>
        /// Reports the time from the API call start to receipt in whole milliseconds; for example,
        /// a gap of 1250.6 ms is formatted with F0 as "1251".
        /// </summary>
        public static List<Header> EnsMatchedEventHeaders(ExpectedEnsEvent expected,
            ReceivedEnsEvent received)
        {
            return new List<Header>
            {
                new Header
                {
                    Name = EnsEventMatchedHeaderName,
                    Value = "SyncEnsMatched"
                },
                new Header
                {
                    Name = EnsEventDurationHeaderName,
                    Value = (received.Received - expected.ApiCallStarted).TotalMilliseconds
                        .ToString("F0")
                }
            };
        }

        /// <summary>
        /// Records the connection state's ToString text where the matched variant records a
        /// duration.
        /// </summary>
        public static List<Header> EnsMissedEventHeaders(ExpectedEnsEvent expected,
            EnsConnectionState connectionState)
        {
            return new List<Header>
            {
                new Header
                {
                    Name = EnsEventMatchedHeaderName,
                    Value = "SyncEnsMissed"
                },
                new Header
                {
                    Name = EnsEventConnectionHeaderName,
                    Value = connectionState.ToString()
                }
            };
        }

        /// <summary>
        /// Headers are added in a fixed order: the fixed list, then at most one queued batch, then
        /// any usage headers; a batch is gone once dequeued, so it never reaches a second query.
        /// </summary>
        private void AddHeaders(Action<Header> addHeader, QueryMetadata metadata)
        {
            lock (_lock)
            {
                _allQueryHeaders.ForEach(addHeader);

                if (_oneTimeHeaders.Count > 0)
                {
                    _oneTimeHeaders.Dequeue().ForEach(addHeader);
                }
            }
            // Only the two shared collections need the lock, so metadata is handled outside it;
            // null metadata just means no usage headers.
            if (metadata == null)
            {
                return;
            }

            //Add extra headers if metadata is of a special type.
            if (metadata is IApiUsageMetadata)
            {
                ApiUsageHeaders(metadata as IApiUsageMetadata).ForEach(addHeader);
            }
        }

        public void EnqueueOneTimeHeaders(List<Header> headers)
        {
            lock (_lock)
            {
                // Dropping before enqueuing keeps the count at the cap: with 1000 entries one is
                // dequeued and the new one enqueued, leaving 1000.
                if (_oneTimeHeaders.Count >= MaxOneTimeHeaderQueueLength)
                {
                    _oneTimeHeaders.Dequeue();
                }

                _oneTimeHeaders.Enqueue(headers);
            }
        }

        public IQuery AddHeaders(IQuery query)
        {
            // The lambda reassigns the captured parameter with whatever AddHeader returns, so
            // after the private AddHeaders runs, query holds the result of the last AddHeader call
            // and that is returned.
            Action<Header> addHeader = header => query = query.AddHeader(header.Name, header.Value);

            AddHeaders(addHeader, query.Metadata);

            return query;
        }

        public IQuery<T> AddHeaders<T>(IQuery<T> query) where T : class
        {
            Action<Header> addHeader = header => query = query.AddHeader(header.Name, header.Value);

            AddHeaders(addHeader, query.Metadata);

            return query;
        }

        /// <summary>
        /// Each call makes a new reporter, but all of them feed this instance's one-time queue.
        /// </summary>
        public ISelfInducedEventReporter EnsReporter()
        {
            return new EnsHeaderReporter(this);
        }

        public struct Header
        {
            public string Name;
            public string Value;
        }
    }

    /// <summary>
    /// Turns each ENS report into one header batch that rides on the next query passed through
    /// AddHeaders.
    /// </summary>
    internal class EnsHeaderReporter : ISelfInducedEventReporter
    {
        private ApiCallHeaders _headers;

        public EnsHeaderReporter(ApiCallHeaders headers)
        {
            _headers = headers;
        }

        public void ReportMatchedEvent(ExpectedEnsEvent expected, ReceivedEnsEvent received)
        {
            _headers.EnqueueOneTimeHeaders(ApiCallHeaders.EnsMatchedEventHeaders(expected, received));
        }

        public void ReportMissedEvent(ExpectedEnsEvent expected, EnsConnectionState connectionState)
        {
            _headers.EnqueueOneTimeHeaders(ApiCallHeaders.EnsMissedEventHeaders(expected, connectionState));
        }
    }
}

/*
 * Reads an ENS event's Instance URI into a file or folder id and converts the event into the sync
 * engine's ReceivedEnsEvent. TryToSyncEvent uses TryGetItemId for the id and ToSyncType for the
 * action, and stamps the local receive time.
 */
using System;
using System.Linq;
using MeldaRix.Api.Client.Models;
using MeldaRix.Ens.Client;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan.ENS
{
    internal static class EnsExtensions
    {
        private const string ItemUriSegmentPrefix = "Items(";
        private const string ItemUriSegmentSuffix = ")";

        /// <summary>
        /// Takes the last path segment of Instance, which must look like Items(...), and returns
        /// true only when the id inside starts with fi or fo, ignoring case. E.g. Items(fo123) is
        /// 12 characters, so the id starts at index 6 with length 12 - 6 - 1 = 5, giving fo123.
        /// </summary>
        public static bool TryGetItemId(this EnsEvent ev, out string itemId)
        {
            itemId = "";

            if (string.IsNullOrEmpty(ev?.Instance))
            {
                return false;
            }

            Uri eventUriInstance;
            try
            {
                // Uri throws on text it cannot parse as an absolute URI, such as a bare path, and
                // that gives false.
                eventUriInstance = new Uri(ev.Instance);
            }
            catch (Exception)
            {
                return false;
            }

            var itemInstanceUriSegment = eventUriInstance.Segments.LastOrDefault();
            if (string.IsNullOrEmpty(itemInstanceUriSegment))
            {
                return false;
            }

            // Trim the trailing slash included in Uri segment handling.
            itemInstanceUriSegment = itemInstanceUriSegment.TrimEnd('/');

            if (!(itemInstanceUriSegment.StartsWith(ItemUriSegmentPrefix) &&
                  itemInstanceUriSegment.EndsWith(ItemUriSegmentSuffix)))
            {
                return false;
            }

            var idStartIndex = ItemUriSegmentPrefix.Length;
            var idLength = itemInstanceUriSegment.Length - ItemUriSegmentPrefix.Length - ItemUriSegmentSuffix.Length;
            // A false return after this point still leaves itemId holding the extracted text.
            itemId = itemInstanceUriSegment.Substring(idStartIndex, idLength);

            var isFile = itemId.StartsWith("fi", StringComparison.OrdinalIgnoreCase);
            var isFolder = itemId.StartsWith("fo", StringComparison.OrdinalIgnoreCase);
            return isFile || isFolder;
        }

        /// <summary>
        /// Fails with a null result when no file or folder id can be read.
        /// </summary>
        public static bool TryToSyncEvent(this EnsEvent ensEvent, out SyncCommon.SyncEngine.ENS.ReceivedEnsEvent syncEvent)
        {
            if (!TryGetItemId(ensEvent, out var id))
            {
                syncEvent = null;
                return false;
            }

            syncEvent = new SyncCommon.SyncEngine.ENS.ReceivedEnsEvent
            {
                ItemId = id,
                Action = ToSyncType(ensEvent.EventType),
                Received = DateTimeOffset.Now
            };

            return true;
        }

        /// <summary>
        /// Converts ENS event types to Sync equivalent.
        /// </summary>
        public static SyncCommon.SyncEngine.ENS.EnsEventType ToSyncType(this EnsEventType eventType)
        {
            // Each value is matched by equality; anything else maps to NoAction.
            if (eventType == EnsEventType.ItemCreated)
            {
                return SyncCommon.SyncEngine.ENS.EnsEventType.Create;
            }

            if (eventType == EnsEventType.ItemMoved)
            {
                return SyncCommon.SyncEngine.ENS.EnsEventType.Move;
            }

            if (eventType == EnsEventType.ItemRenamed)
            {
                return SyncCommon.SyncEngine.ENS.EnsEventType.Rename;
            }

            return SyncCommon.SyncEngine.ENS.EnsEventType.NoAction;
        }
    }
}

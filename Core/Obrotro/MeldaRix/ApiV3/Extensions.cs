/*
 * Extension helpers for a MeldaRix API client: they build entity URIs from an id, add fixed field
 * projections to item queries, convert dates to UTC ticks, pick the element with the largest key,
 * and attach API usage metadata to queries. The two static projection arrays are shared by the
 * Select helpers, which fold each expression into the query in turn. GetUri chooses between the
 * client's own alias lookup and a proxy base, and in the proxy case it tells the client about the
 * domain change before returning the URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using System.Linq.Expressions;
using JalvaRa.API;
using Obrotro.Sync.Service.Authentication;

namespace Obrotro.MeldaRix.ApiV3
{
    internal static class Extensions
    {
        /// <summary>
        /// The short projection used for display: id, names, file name, size and the creator's name
        /// fields.
        /// </summary>
        private static Expression<Func<Item, object>>[] itemDisplayInfoSelects = new Expression<Func<Item, object>>[]
        {
            item => item.Id,
            item => item.Name,
            item => item.FileName,
            item => item.FileSizeBytes,
            item => item.CreatorFirstName,
            item => item.CreatorNameShort,
            item => item.CreatorLastName
        };

        /// <summary>
        /// The full projection. Entries cast to File or Folder select fields that only that subtype
        /// has, such as hash, lock details or folder permissions, so one query can cover both kinds
        /// of item.
        /// </summary>
        private static Expression<Func<Item, object>>[] itemInfoSelects = new Expression<Func<Item, object>>[]
        {
            item => item.Id,
            item => item.Parent.Id,
            item => item.StreamID,
            item => item.FileName,
            item => item.Name,
            item => item.Creator.Id,
            item => item.CreatorFirstName,
            item => item.CreatorLastName,
            item => item.FileSizeBytes,
            item => item.CreationDate,
            item => item.ProgenyEditDate,
            item => item.ClientCreatedDate,
            item => item.ClientModifiedDate,
            item => (item as File).FilePath,
            item => (item as File).Hash,
            item => (item as File).LockedBy.Id,
            item => (item as File).LockedBy.FullName,
            item => (item as File).Info.CanDownload,
            item => (item as File).Info.CanDeleteCurrentItem,
            item => (item as File).FileLockInfo,
            item => (item as File).FileLockInfo.ExpirationTimeInMinutes,
            item => (item as Folder).FileCount,
            item => (item as Folder).Info.CanDownload,
            item => (item as Folder).Info.CanDeleteCurrentItem,
            item => (item as Folder).Info.CanUpload,
            item => (item as Folder).Info.CanView
        };

        public static Uri CreateAlias(this IEntityBase entity, string id)
        {
            var baseUri = entity.Client.BaseUri.AbsoluteUri;
            return new Uri(baseUri.TrimEnd('/') + "/" + entity.Entity + "(" + id + ")", UriKind.RelativeOrAbsolute);
        }

        public static global::MeldaRix.Api.Client.Requests.IQuery<Item> SelectItemDisplayInfo(this global::MeldaRix.Api.Client.Requests.IQuery<Item> req)
        {
            global::MeldaRix.Api.Client.Requests.IQuery<Item> ret = req;
            // Each Select returns a new query, which is chained onto the previous one, so the
            // projections are added in array order.
            foreach (Expression<Func<Item, object>> select in itemDisplayInfoSelects)
                ret = ret.Select(select);
            return ret;
        }

        /// <summary>
        /// This is the same chaining as above, applied to queries that return a feed of items.
        /// </summary>
        public static global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> SelectItemDisplayInfo(this global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> req)
        {
            global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> ret = req;
            foreach (Expression<Func<Item, object>> select in itemDisplayInfoSelects)
                ret = ret.Select(select);
            return ret;
        }

        public static global::MeldaRix.Api.Client.Requests.IQuery<Item> SelectItemInfo(this global::MeldaRix.Api.Client.Requests.IQuery<Item> req)
        {
            global::MeldaRix.Api.Client.Requests.IQuery<Item> ret = req;
            foreach (Expression<Func<Item, object>> select in itemInfoSelects)
                ret = ret.Select(select);
            return ret;
        }
        public static global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> SelectItemInfo(this global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> req)
        {
            global::MeldaRix.Api.Client.Requests.IQuery<ODataFeed<Item>> ret = req;
            foreach (Expression<Func<Item, object>> select in itemInfoSelects)
                ret = ret.Select(select);
            return ret;
        }

        /// <summary>
        /// A null or empty proxy base falls back to the client's alias lookup. Otherwise the URI is
        /// built as "{proxy}/{Entity}({aliasOrId})" from the proxy base.
        /// </summary>
        public static Uri GetUri(this IItemsEntity items, string aliasOrId, string ZKProxyUriBase)
        {
            Uri folderUri = null;
            if (string.IsNullOrEmpty(ZKProxyUriBase))
            {
                folderUri = items.GetAlias(aliasOrId);
            }
            else
            {
                folderUri = new Uri(string.Format("{0}/{1}({2})", ZKProxyUriBase.TrimEnd('/'), items.Entity, aliasOrId), UriKind.RelativeOrAbsolute);
                // The client is notified through a Redirection carrying the proxy URI, with a null
                // sender, before the URI is returned. This changes the client's state, not just
                // the returned value.
                items.Client.OnChangeDomain(null, new Redirection()
                {
                    Uri = folderUri
                });
            }

            return folderUri;
        }

        /// <summary>
        /// Converts a C# DateTime in local time to UTC ticks.
        /// </summary>   
        public static long ToUtcTicks(this DateTime dt)
        {
            // ToUniversalTime treats values of Unspecified kind as local time, while values
            // already in Utc are left unchanged.
            return dt.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Converts a nullable C# DateTime in local time to UTC ticks.
        /// Returns -1 if the date is null. 
        /// </summary>
        /// <param name="dt">a nullable Datetime</param>
        public static long ToUtcTicks(this DateTime? dt)
        {
            if (dt == null)
            {
                // -1 marks a missing date, so callers can tell it apart from real tick counts.
                return -1;
            }

            return ToUtcTicks(dt.Value);
        }

        /// <summary>
        /// Returns the item with the largest key in a single pass. The first item is always taken,
        /// so default(TKey) is never compared. On ties the earlier item is kept: keys 3, 5, 5
        /// return the first item with key 5.
        /// </summary>
        internal static T MaxBy<T, TKey>(this IEnumerable<T> list, Func<T, TKey> selector) where TKey : IComparable<TKey>
        {
            var first = true;
            T maxValue = default(T);
            TKey maxKey = default(TKey);
            foreach (T item in list)
            {
                TKey v = selector(item);
                if (first || v.CompareTo(maxKey) == 1)
                {
                    maxKey = v;
                    maxValue = item;
                    first = false;
                }
            }
            // An empty sequence throws rather than returning default(T).
            if (first)
            {
                throw new Exception("Can't find maximum element of empty sequence");
            }
            return maxValue;
        }

        public static global::MeldaRix.Api.Client.Requests.IQuery WithApiUsage(this global::MeldaRix.Api.Client.Requests.IQuery query, ApiUsage apiUsage)
        {
            // The query's current metadata is wrapped as sync metadata, the usage is set on it,
            // and the query is returned carrying that metadata. The generic overload below does
            // the same for typed queries.
            return query.WithMetadata(query.Metadata.SyncQueryMetadata().WithApiUsage(apiUsage));
        }

        public static global::MeldaRix.Api.Client.Requests.IQuery<T> WithApiUsage<T>(this global::MeldaRix.Api.Client.Requests.IQuery<T> query, ApiUsage apiUsage) where T : class
        {
            return query.WithMetadata(query.Metadata.SyncQueryMetadata().WithApiUsage(apiUsage));
        }
    }
}

// Part of the cloud SDK stand-in: one query as the local cloud store receives it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Filters;

namespace MeldaRix.Api.Client.LocalCloud
{
    public class Request
    {
        public const string DeviceIdHeader = "X-SFAPI-DeviceId";

        private static readonly Regex EntityId = new Regex(@"\(([^()]*)\)[^()]*$");

        internal Request(MeldaRixClient client, QueryBase query)
        {
            Client = client;
            Query = query;
            Store = CloudStore.Open();
        }

        internal MeldaRixClient Client { get; }
        internal QueryBase Query { get; }
        internal CloudStore Store { get; }
        internal Uri Address => Query.Address;
        internal TypeFilter TypeFilter => Query.TypeFilter;
        internal IDictionary<string, string> Headers => Query.Headers;

        /// <summary>
        /// The id in the address, e.g. "fo12…" of ".../Items(fo12…)".
        /// </summary>
        internal string AddressId => IdOf(Address);

        internal static string IdOf(Uri address)
        {
            var match = EntityId.Match(Uri.UnescapeDataString(address.AbsolutePath));
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        internal string DeviceId
        {
            get
            {
                string deviceId;
                return Headers.TryGetValue(DeviceIdHeader, out deviceId) ? deviceId : null;
            }
        }
    }
}

/*
 * Fetches the provider's capability list, optionally from a proxy base URI, and returns the
 * entries of the feed.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    internal class CapabilitiesGetCall : IApiCall<ODataFeed<Capability>, CapabilitiesGetResponse>
    {
        public string ZKProxyUriBase { get; set; }
        public IQuery<ODataFeed<Capability>> Query(IInternalMeldaRixClient api)
        {
            var query = api.Capabilities.Get();
            // A null or empty proxy base keeps the client's default base. A malformed value makes
            // new Uri throw, which ExecuteCall maps to an error response.
            if (!string.IsNullOrEmpty(ZKProxyUriBase))
            {
                query = query.WithBaseUri(new Uri(ZKProxyUriBase));
            }
            return query;
        }

        public CapabilitiesGetResponse Result(ODataFeed<Capability> result)
        {
            return new CapabilitiesGetResponse { Capabilities = result.Feed };
        }

        public bool ValidateParameters()
        {
            return true;
        }

        public string ParametersToString()
        {
            // A null base is logged as an empty string.
            var zkProxyHostName = string.IsNullOrEmpty(ZKProxyUriBase) ? "" : ZKProxyUriBase;
            return string.Format("ApiCall CapabilitiesGet: ZKProxyUriBase ='{0}'", zkProxyHostName);
        }
    }

    public class CapabilitiesGetResponse
    {
        public IEnumerable<Capability> Capabilities { get; internal set; }
    }
}

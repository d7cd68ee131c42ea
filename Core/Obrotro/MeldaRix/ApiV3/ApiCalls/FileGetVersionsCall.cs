/*
 * Lists the versions of a file stream, optionally through a proxy base URI, and returns them as
 * directory entries with the newest upload first.
 */
using System.Collections.Generic;
using System.Linq;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
	internal class FileGetVersionsCall : IApiCall<ODataFeed<Item>, IList<DirectoryEntry4>>
	{
		public string StreamId { get; set; }

		public string ZKProxyUriBase { get; set; }

		public IQuery<ODataFeed<Item>> Query(IInternalMeldaRixClient api)
		{
			var query = api.Items.Stream(api.Items.GetUri(StreamId, ZKProxyUriBase));
			query = query.SelectItemInfo();
			return query;
		}

		public IList<DirectoryEntry4> Result(ODataFeed<Item> versions)
		{
			// Each item is wrapped in ItemGetResponse, sorted by UploadedDateUtcTicks descending,
			// then cast to DirectoryEntry4. For example, ticks 100, 300, 200 come out as 300, 200,
			// 100.
			return versions.Feed.Select(item => new ItemGetResponse(item)).OrderByDescending(item => item.UploadedDateUtcTicks).ToList().Cast<DirectoryEntry4>().ToList();
		}

		public bool ValidateParameters()
		{
			return ParameterValidation.ValidateStreamId(StreamId);
		}

		public string ParametersToString()
		{
			var zkProxy = string.IsNullOrEmpty(ZKProxyUriBase) ? "" : string.Format("ZKProxyUriBase: {0}", ZKProxyUriBase);
			return string.Format(string.Format("ApiCall FileGetVersions: StreamId ='{0}' {1}", StreamId, zkProxy));
		}
	}
}

/*
 * Creates a Send share covering a set of items and returns the new share's ID. Query turns each
 * item ID into an item URI and sets the share's login, user-info, expiry and download limits. When
 * ZKProxyUriBase is set it also moves the request's base URI onto that proxy. ValidateParameters
 * requires item IDs and a future expiry date.
 */
using System;
using System.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class ShareCreateForSendCall : IApiCall<Share, ShareCreateForSendResponse>
    {
        public string ShareName { get; set; }
        public bool RequireLoginForDownload { get; set; }
        public bool RequireInfoForDownload { get; set; }
        public string[] ItemIds { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int MaxDownloads { get; set; }
        public bool NotifyOnDownload { get; set; }
        public string ZKProxyUriBase { get; set; }
        public bool UsesStreamIDs { get; set; }

        public IQuery<Share> Query(IInternalMeldaRixClient api)
        {
            var share = new Share
            {
                ShareType = ShareType.Send.ToSafeEnum<ShareType>(),
                Title = ShareName,
                RequireLogin = RequireLoginForDownload,
                RequireUserInfo = !RequireLoginForDownload && RequireInfoForDownload,
                Items = ItemIds.Select(id => new Item
                {
                    url = api.Items.GetUri(id, ZKProxyUriBase)
                }),
                ExpirationDate = ExpirationDate,
                MaxDownloads = MaxDownloads,
                UsesStreamIDs = UsesStreamIDs
            };
            var query = api.Shares.Create(share, NotifyOnDownload);
            if (!string.IsNullOrEmpty(ZKProxyUriBase))
            {
                // Stream API does not currently let you override the ZK Proxy a share will get created on,
                // because shares do not yet use Node IDs. This method (while unintuitive) is how you can choose which ZK Proxy
                // to send the share from
                query = query.WithBaseUri(api.Items.GetUri("ignore", ZKProxyUriBase));
            }
            return query;
        }

        public ShareCreateForSendResponse Result(Share share)
        {
            return new ShareCreateForSendResponse
            {
                ShareId = share.Id
            };
        }

        public bool ValidateParameters()
        {
            // An empty ItemIds array passes, because All returns true for an empty sequence.
            return ItemIds != null &&
                   ItemIds.All(ParameterValidation.ValidateItemId) &&
                   ExpirationDate > DateTime.Now;
        }

        public string ParametersToString()
        {
            // A null ItemIds is logged as an empty list, so this method works even when validation
            // fails.
            return string.Format("ApiCall ShareCreateForSend: ShareName='{0}' ItemIds='{1}'", ShareName,
                string.Join(",", ItemIds ?? new string[] { }));
        }
    }

    public class ShareCreateForSendResponse
    {
        public string ShareId { get; internal set; }
    }
}

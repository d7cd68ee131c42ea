using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// API mapping to file breadcrumbs
    /// </summary>
    public class ItemGetBreadcrumbsCall : IApiCall<ODataFeed<Item>, IList<ItemDisplayInfo>>
    {
        /// <summary>
        /// The item whose breadcrumbs are to be requested.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Used for internal purposes.
        /// </summary>
        public string ZKProxyUriBase { get; set; }

        /// <inheritdoc />
        public IQuery<ODataFeed<Item>> Query(IInternalMeldaRixClient api)
        {
            // The breadcrumb query is narrowed to display fields, so Result only sees what
            // ItemDisplayInfo needs.
            return api.Items.GetBreadcrumbs(api.Items.GetUri(ItemId, ZKProxyUriBase)).SelectItemDisplayInfo();
        }

        /// <inheritdoc />
        public IList<ItemDisplayInfo> Result(ODataFeed<Item> result)
        {
            // One display entry per feed item, in the order the service returns them.
            return result.Feed.Select(item => new ItemDisplayInfo(item)).ToList();
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            // Only the item id is checked; ZKProxyUriBase may be left unset.
            return ParameterValidation.ValidateItemId(ItemId);
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            return $"ApiCall ItemGetBreadcrumbs: ItemId='{ItemId}'";
        }
    }
}

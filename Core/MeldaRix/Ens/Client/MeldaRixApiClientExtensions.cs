using Newtonsoft.Json;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Responses;
using System;

namespace MeldaRix.Ens.Client
{
    public static class MeldaRixApiClientExtensions
    {
        /**
         * Helper to subscribe to Events on the notifications endpoint. 
         * <param name="parent">Uri - File or Folder Uri </param>
         * <param name="subreq">EnsSubscriptionRequest - Subscription Request </param>
         */
        public static IQuery<EnsSubscriptionToken> Subscribe(this IItemsEntity sfClientItems, Uri parent, EnsSubscriptionRequest subreq)
        {
            // The request is only built here; nothing is sent until the returned query is
            // executed.
            var query = new Query<EnsSubscriptionToken>(sfClientItems.Client);
            query.Uri(parent)
            .Action("Subscribe");
            // The subscribe action is invoked with POST, and the subscription request is sent as
            // the body.
            query.HttpMethod = "POST";
            query.Body = subreq;

            return query;
        }
    }
}

/*
 * Reads the sync override key from the account's power tools settings.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class CustomSecretGetCall : IApiCall<CustomSecretGetResponse, CustomSecretGetResponse>
    {
        public IQuery<CustomSecretGetResponse> Query(IInternalMeldaRixClient api)
        {
            // Project maps the response inside the query, so the query already yields
            // CustomSecretGetResponse and Result returns it unchanged.
            return api.PowerTools.Get().Project(pt => new CustomSecretGetResponse {CustomSecret = pt.SyncOverrideKey});
        }

        public CustomSecretGetResponse Result(CustomSecretGetResponse result)
        {
            return result;
        }
        public string ParametersToString()
        {
            // The call takes no parameters, so there is nothing to log and validation always
            // passes.
            return "";
        }

        public bool ValidateParameters()
        {
            return true;
        }
    }
    public class CustomSecretGetResponse
    {
        public string CustomSecret { get; set; }
    }
}

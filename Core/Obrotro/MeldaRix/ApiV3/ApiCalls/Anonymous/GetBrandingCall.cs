/*
 * Fetches account branding through the client's Accounts.GetBranding query and wraps the returned
 * company name in a GetBrandingResponse. It also gives the IApiCallBase validation and logging
 * text for its Subdomain setting.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Retrieves Account Branding information.
    /// </summary>
    public class GetBrandingCall : IApiCall<Account, GetBrandingResponse>
    {
        /// <summary>
        /// The subdomain whose Account information to request.
        /// </summary>
        public string Subdomain { get; set; }

        /// <inheritdoc />
        public IQuery<Account> Query(IInternalMeldaRixClient api)
        {
            // Only CompanyName is selected, and Result reads only that field. Any further field
            // Result uses must be selected here too.
            return api.Accounts.GetBranding()
                .Select(account => account.CompanyName);
        }

        /// <inheritdoc />
        public GetBrandingResponse Result(Account result)
        {
            return new GetBrandingResponse
            {
                CompanyName = result.CompanyName
            };
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            // A null or empty Subdomain fails validation.
            return (!string.IsNullOrEmpty(this.Subdomain));
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            return $"ApiCall GetBranding: Subdomain='{Subdomain}'";
        }
    }
}

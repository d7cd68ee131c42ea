using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Tells us if we need to do webpop or not.
    /// </summary>
    public class RequireWebpopCall : IApiCall<RequireWebPopResult, RequireWebpopResponse>
    {
        /// <summary>
        /// The subdomain to check the webpop setting for.
        /// </summary>
        public string Subdomain { get; set; }

        /// <inheritdoc />
        public IQuery<RequireWebPopResult> Query(IInternalMeldaRixClient api)
        {
            // The subdomain is passed straight through; ValidateParameters is what rejects a null
            // or empty one.
            return api.Accounts.RequireWebPop(Subdomain);
        }

        /// <inheritdoc />
        public RequireWebpopResponse Result(RequireWebPopResult result)
        {
            return new RequireWebpopResponse
            {
                RequireWebpop = result.RequireWebPop
            };
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            // Same rule as the other anonymous calls: a null or empty subdomain is rejected.
            return (!string.IsNullOrEmpty(Subdomain));
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            // The subdomain is written to the log as given, inside quotes, so an empty value shows
            // as ''.
            return $"ApiCall RequireWebpop: Subdomain='{Subdomain}'".ToString();
        }
    }
}

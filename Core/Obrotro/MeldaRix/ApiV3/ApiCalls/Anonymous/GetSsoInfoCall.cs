using System.Linq;
using JalvaRa.SyncEngine;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Looks up company Sso information
    /// </summary>
    public class GetSsoInfoCall : IApiCall<SSOInfo, GetSsoInfoResponse>
    {
        /// <summary>
        /// The subdomain whose info to fetch.
        /// </summary>
        public string Subdomain { get; set; }

        /// <inheritdoc />
        public IQuery<SSOInfo> Query(IInternalMeldaRixClient api)
        {
            return api.Accounts.GetSSOInfo(Subdomain);
        }

        /// <inheritdoc />
        public GetSsoInfoResponse Result(SSOInfo result)
        {
            return new GetSsoInfoResponse
            {
                ApiControlPlane = result.ApiControlPlane,
                AppControlPlane = result.AppControlPlane,
                SsoEntries = result.Info.Select(ssoEntry =>
                {
                    /* SSOInfoEntry.Key - id for authentication entry. Some examples:
                        "saml-adfs2010" - older ADFS 
                        "saml-adfs2012" - newer ADFS 
                        "saml-adfs2008" - Older ADFS
                        "MeldarixForms" - MeldarixForms / username-password only
                    */

                    /* mapping from ApiV3 identity to Sync identity */
                    SfAuthenticationType authType = SfAuthenticationType.ADFS;
                    // The key is matched without regard to case, and a null key is treated as
                    // empty, so it keeps the ADFS default.
                    if ((ssoEntry.Key ?? "").ToLower().EndsWith("forms"))
                    {
                        authType = SfAuthenticationType.UsernamePassword;
                    }
                    else if ((ssoEntry.Key ?? "").ToLower().StartsWith("saml-adfs"))
                    {
                        authType = SfAuthenticationType.AD_FS;
                    }

                    // The original key is kept beside the mapped type so unmapped providers can
                    // still be told apart.
                    return new GetSsoInfoResponseItem
                    {
                        AuthType = authType,
                        AuthTypeRaw = ssoEntry.Key,
                        Url = ssoEntry.Value
                    };
                })
                .ToList()
            };
        }

        /// <inheritdoc />
        public bool ValidateParameters()
        {
            return (!string.IsNullOrEmpty(Subdomain));
        }

        /// <inheritdoc />
        public string ParametersToString()
        {
            return $"ApiCall GetSsoInfo: Subdomain='{Subdomain}'";
        }
    }
}

// Stand-in for the maker's cloud SDK: OAuth2 sign-in. The sign-in service behind it is the local
// cloud store, which approves the account it holds (LocalCloud/CloudStore.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MeldaRix.Api.Client.Requests;
using Newtonsoft.Json;

namespace MeldaRix.Api.Client.Security.Authentication.OAuth2
{
    public interface IOAuthResponse
    {
    }

    public class OAuthToken : IOAuthResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("apicp")]
        public string ApiControlPlane { get; set; }

        [JsonProperty("appcp")]
        public string ApplicationControlPlane { get; set; }

        [JsonProperty("subdomain")]
        public string Subdomain { get; set; }

        [JsonIgnore]
        public DateTimeOffset ExpirationDate { get; set; }
    }

    public class OAuthAuthorizationCode : IOAuthResponse
    {
        public string Code { get; set; }
        public string Subdomain { get; set; }
        public string ApplicationControlPlane { get; set; }
    }

    public class OAuthError : IOAuthResponse
    {
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
    }

    public interface IOAuthService
    {
        IQuery<OAuthToken> GetAuthorizationCodeForTokenQuery(OAuthAuthorizationCode code);
        IQuery<OAuthToken> GetRefreshOAuthTokenQuery(OAuthToken token);
        IQuery<OAuthToken> GetExchangeSamlAssertionForOAuthTokenQuery(string samlAssertion, string subdomain, string applicationControlPlane, string provider);
    }

    /// <summary>
    /// Token requests of one OAuth client (id and secret), sent through the given client.
    /// </summary>
    public class OAuthService : IOAuthService
    {
        private readonly IMeldaRixClient _client;
        private readonly string _clientId;
        private readonly string _clientSecret;

        public OAuthService(IMeldaRixClient client, string clientId, string clientSecret)
        {
            _client = client ?? new MeldaRixClient("https://secure.localhost/sf/v3");
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        /// <summary>
        /// The sign-in page that ends at redirectUrl with a code (see OAuth2AuthenticationHelper).
        /// </summary>
        public string GetAuthorizationUrl(string applicationControlPlane, string responseType, string clientId, string redirectUrl, string state,
            Dictionary<string, string> additionalParameters, string subdomain)
        {
            var query = new List<string>
            {
                "response_type=" + Uri.EscapeDataString(responseType),
                "client_id=" + Uri.EscapeDataString(clientId ?? string.Empty),
                "redirect_uri=" + Uri.EscapeDataString(redirectUrl),
                "state=" + Uri.EscapeDataString(state ?? string.Empty)
            };
            query.AddRange((additionalParameters ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value));
            var host = string.IsNullOrEmpty(subdomain) ? "secure" : subdomain;
            return "https://" + host + "." + applicationControlPlane + "/oauth/authorize?" + string.Join("&", query);
        }

        public IQuery<OAuthToken> GetAuthorizationCodeForTokenQuery(OAuthAuthorizationCode code)
        {
            return TokenQuery(request => request.Store.ExchangeGrant(code.Code, false));
        }

        public IQuery<OAuthToken> GetRefreshOAuthTokenQuery(OAuthToken token)
        {
            return TokenQuery(request => request.Store.RefreshToken(token.RefreshToken));
        }

        public IQuery<OAuthToken> GetExchangeSamlAssertionForOAuthTokenQuery(string samlAssertion, string subdomain, string applicationControlPlane, string provider)
        {
            return TokenQuery(request => request.Store.ExchangeGrant(samlAssertion, true));
        }

        private IQuery<OAuthToken> TokenQuery(Func<LocalCloud.Request, OAuthToken> operation)
        {
            var address = new Uri(_client.BaseUri, "/oauth/token");
            return new Query<OAuthToken>(_client, address, request =>
            {
                request.Store.CheckOAuthClient(_clientId, _clientSecret, address);
                return operation(request);
            });
        }
    }

    /// <summary>
    /// Tells when the sign-in pages have reached the finish address, and what they answered: a
    /// code (query "code", "subdomain", "appcp") or an error ("error", "error_description").
    /// </summary>
    public class OAuth2AuthenticationHelper
    {
        private readonly Uri _finishUrl;

        public OAuth2AuthenticationHelper(Uri finishUrl)
        {
            _finishUrl = finishUrl;
        }

        public bool IsComplete(Uri url, out IOAuthResponse response)
        {
            response = null;
            if (url == null || !string.Equals(url.GetLeftPart(UriPartial.Path), _finishUrl.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var query = HttpUtility.ParseQueryString(url.Query);
            response = query["error"] != null
                ? new OAuthError { Error = query["error"], ErrorDescription = query["error_description"] }
                : (IOAuthResponse)new OAuthAuthorizationCode { Code = query["code"], Subdomain = query["subdomain"], ApplicationControlPlane = query["appcp"] };
            return true;
        }
    }
}

/*
 * Holds an OAuth token with an explicit UTC expiry and converts it to and from a JSON string.
 * ToString writes the tokens, control planes, subdomain and the expiry as Unix seconds. The string
 * constructor reads that expiry back and deserializes the OAuth token from the same JSON.
 */
using System;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obrotro.Sync.Service.Authentication
{
    internal class ServiceToken
    {
        private static DateTimeOffset _unixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public OAuthToken OaToken { get; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public string AuthId { get; set; }

        public ServiceToken(OAuthToken sdkToken)
        {
            OaToken = sdkToken;
            ExpiresAtUtc = sdkToken.ExpirationDate;
        }

        /// <summary>
        /// The expiry comes from expires_at_unix, which may hold fractional seconds, and not from
        /// the deserialized token.
        /// </summary>
        public ServiceToken(string rawTokenJson)
        {
            var expiresAtUnix = (double)JObject.Parse(rawTokenJson)["expires_at_unix"];
            ExpiresAtUtc = _unixEpoch.AddSeconds(expiresAtUnix);
            OaToken = JsonConvert.DeserializeObject<OAuthToken>(rawTokenJson);
        }

        /// <summary>
        /// AuthId isn't written, so it doesn't survive a round trip through this string.
        /// </summary>
        public override string ToString()
        {
            var adjustedObj = new JObject
            {
                { "access_token", JToken.FromObject(OaToken.AccessToken) },
                { "refresh_token", JToken.FromObject(OaToken.RefreshToken) },
                { "apicp", JToken.FromObject(OaToken.ApiControlPlane) },
                { "appcp", JToken.FromObject(OaToken.ApplicationControlPlane) },
                { "subdomain", JToken.FromObject(OaToken.Subdomain) },
                { "expires_at_unix", JToken.FromObject((ExpiresAtUtc - _unixEpoch).TotalSeconds) }
            };

            return adjustedObj.ToString().Trim();
        }
    }
}

using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.Sync.Service.Authentication;
using SyncCommon.Events.Models.State.Authentication;
using SyncCommon.Settings;
using Xunit;

namespace SyncTests
{
    public class AuthenticationTests
    {
        [Fact]
        public void StartingWithATokenNearExpiryRefreshesItGetsAnAuthIdAndAnnouncesIt()
        {
            // Five minutes left is near enough to expiry that starting refreshes the token before
            // it hands out an auth ID.
            using (var cloud = new SignedInCloud(tokenMinutesLeft: 5))
            {
                var oldToken = JObject.Parse(cloud.InitialToken);

                string authId;
                Assert.True(cloud.Authentication.TryGetAuthId(out authId));
                Assert.Equal(authId, cloud.TokensSet.Take().AuthId);

                // The refresh writes the new token back to the user settings.
                var newToken = JObject.Parse(Settings.User.Token);
                Assert.NotEqual((string)oldToken["access_token"], (string)newToken["access_token"]);
                // The refreshed token must outlive the next hour, which the five-minute token
                // could not.
                Assert.True((double)newToken["expires_at_unix"] > DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

                global::MeldaRix.Api.Client.IInternalMeldaRixClient client;
                Assert.True(cloud.ClientProvider.TryGet(out client));
                // The client's session carries the announced auth ID, so both come from the same
                // sign-in.
                Assert.Equal(authId, client.Sessions.Get().Execute().Id);
            }
        }

        [Fact]
        public void ATokenTheCloudRefusesGivesNoAuthIdNoClientAndAFailureEvent()
        {
            using (var cloud = new SignedInCloud())
            {
                var token = JObject.Parse(Settings.User.Token);
                token["access_token"] = "at-unknown";
                token["refresh_token"] = "rt-unknown";
                // Both tokens are replaced, so neither the access token nor a refresh can succeed.
                Settings.User.Token = token.ToString();

                var failures = new BlockingCollection<MeldaRixRefreshTokenFailedEvent>();
                cloud.Events.Subscribe(new SyncEventHandler<MeldaRixRefreshTokenFailedEvent>(failures.Add));
                // A new provider and service are built so that they start from the altered token.
                var provider = new MeldaRixClientProvider(new ApiCallHeaders());
                var service = SyncAuthenticationService.Create(cloud.Events, provider);

                string authId;
                Assert.False(service.TryGetAuthId(out authId));
                // The failed refresh is published as an event, not thrown.
                Assert.True(failures.TryTake(out _, TimeSpan.FromSeconds(10)));
                global::MeldaRix.Api.Client.IInternalMeldaRixClient client;
                Assert.False(provider.TryGet(out client));
            }
        }
    }
}

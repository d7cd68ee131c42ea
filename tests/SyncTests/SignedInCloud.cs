using System;
using System.Collections.Concurrent;
using System.IO;
using JalvaRa.API;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.LocalCloud;
using Newtonsoft.Json.Linq;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.Sync.Service.Authentication;
using SyncCommon.Events.Models.State.Authentication;
using SyncCommon.Settings;
using SyncCommon.SyncEngine.ENS;

namespace SyncTests
{
    /// <summary>
    /// A configured account over a fresh local cloud store, signed in the way the tray program
    /// does it (event service, client provider, authentication service), with HOME and
    /// MELDARIX_CLOUD in a temporary folder for the test's process.
    /// </summary>
    internal sealed class SignedInCloud : IDisposable
    {
        /// <summary>
        /// These fields are read before the constructor body changes the variables, so Dispose puts
        /// back what the process had before.
        /// </summary>
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string _previousCloud = Environment.GetEnvironmentVariable(CloudStore.FolderVariable);
        private readonly string _previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SignedInCloud(int tokenMinutesLeft = 120)
        {
            Home = new TestHome();
            Environment.SetEnvironmentVariable("HOME", Home.Root);
            // Mono reads the home folder once per process, but %APPDATA% from this each time.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home.AppData);
            // The variable names the same folder the store is created in, so code that finds the
            // store through it finds this one.
            Environment.SetEnvironmentVariable(CloudStore.FolderVariable, Path.Combine(Home.Root, "cloud"));
            // Bob is the account's other user, so shared folders can be created in his name.
            Store = CloudStore.Create(Path.Combine(Home.Root, "cloud"),
                new AccountRecord
                {
                    Subdomain = "acme", ControlPlane = "meldarix.test", UserName = "ann@acme.test", FirstName = "Ann", LastName = "Lee",
                    OtherUsers = { new UserRecord { UserName = "bob@acme.test", FirstName = "Bob", LastName = "Ray" } }
                });

            Settings.User.Subdomain = "acme";
            Settings.User.Tld = "meldarix.test";
            Settings.User.UserId = Store.Account.UserId;
            Settings.User.AccountId = Store.Account.Id;
            // The expiry is counted from now: the default 120 gives two hours, and a value of zero
            // or less gives a token already at or past its expiry.
            InitialToken = TokenJson(Store.IssueToken("acme"), DateTimeOffset.UtcNow.AddMinutes(tokenMinutesLeft));
            Settings.User.Token = InitialToken;

            Events = SyncEventServiceFactory.Create();
            // Every token that is set is kept, so tests can wait for refreshes.
            Events.Subscribe(new SyncEventHandler<MeldaRixTokenIsSetEvent>(e => TokensSet.Add(e)));
            ClientProvider = new MeldaRixClientProvider(new ApiCallHeaders());
            Authentication = SyncAuthenticationService.Create(Events, ClientProvider);
            ApiProvider = new MeldaRixApiProvider(ClientProvider, new SelfInducedEventDetector());
        }

        public TestHome Home { get; }
        public string InitialToken { get; }
        public CloudStore Store { get; }
        public Obrotro.MeldaRix.GarsaVan.Events.Services.SyncEventService Events { get; }
        public MeldaRixClientProvider ClientProvider { get; }
        public SyncAuthenticationService Authentication { get; }
        public MeldaRixApiProvider ApiProvider { get; }
        public BlockingCollection<MeldaRixTokenIsSetEvent> TokensSet { get; } = new BlockingCollection<MeldaRixTokenIsSetEvent>();

        public string HomeFolderId => Store.Account.HomeFolderId;

        public RestV3Wrapper Wrapper()
        {
            return new RestV3Wrapper(ApiProvider, string.Empty, ApiUsage.UI);
        }

        public MeldaRixApi Api()
        {
            MeldaRixApi api;
            ApiProvider.TryGet(ApiUsage.UI, out api);
            return api;
        }

        /// <summary>
        /// A client of another device of the same user, signed in with the same session.
        /// </summary>
        public InternalMeldaRixClient OtherDevice()
        {
            string authId;
            Authentication.TryGetAuthId(out authId);
            // The address uses the same subdomain and control plane as the account above; change
            // them together.
            var client = new InternalMeldaRixClient("https://acme.meldarix.test/sf/v3");
            client.AddAuthenticationId(client.BaseUri, authId);
            return client;
        }

        /// <summary>
        /// The token as the client keeps it in its settings.
        /// </summary>
        public static string TokenJson(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken token, DateTimeOffset expiresAt)
        {
            return new JObject
            {
                { "access_token", token.AccessToken },
                { "refresh_token", token.RefreshToken },
                { "apicp", token.ApiControlPlane },
                { "appcp", token.ApplicationControlPlane },
                { "subdomain", token.Subdomain },
                { "expires_at_unix", expiresAt.ToUnixTimeSeconds() }
            }.ToString();
        }

        public string WriteLocalFile(string name, byte[] content)
        {
            // The file lies under the temporary home, so it goes when Home is disposed.
            var path = Path.Combine(Home.Root, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        public void Dispose()
        {
            // The variables are restored before the temporary home is deleted.
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            Environment.SetEnvironmentVariable(CloudStore.FolderVariable, _previousCloud);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfig);
            Home.Dispose();
        }
    }
}

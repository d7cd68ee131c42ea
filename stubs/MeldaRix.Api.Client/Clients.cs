// Stand-in for the maker's cloud SDK (MeldaRix.Api.Client), written from the calls in this tree.
// Queries are answered in-process by the local cloud store (LocalCloud/CloudStore.cs) instead of
// over HTTP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Downloaders;

namespace MeldaRix.Api.Client
{
    public interface IMeldaRixClient
    {
        Uri BaseUri { get; }
        IItemsEntity Items { get; }
        AccountsEntity Accounts { get; }
        CapabilitiesEntity Capabilities { get; }
        void AddCredentials(Uri uri, string authenticationType, ICredentials credentials);
        void OnChangeDomain(HttpRequestMessage requestMessage, Redirection redirection);
    }

    public interface IInternalMeldaRixClient : IMeldaRixClient
    {
        DevicesEntity Devices { get; }
        UsersEntity Users { get; }
        SessionsEntity Sessions { get; }
        SharesEntity Shares { get; }
        FileLockEntity FileLock { get; }
        PowerToolsEntity PowerTools { get; }
        void AddChangeDomainHandler(Func<HttpRequestMessage, Redirection, EventHandlerResponse> handler);
        void AddOAuthCredentials(Security.Authentication.OAuth2.OAuthToken token);
        void AddAuthenticationId(Uri host, string authenticationId, string path = "", string cookieName = "SFAPI_AuthId");
        void ClearCredentialsAndCookies();
        void SetCachedCapabilities(Uri uri, IEnumerable<Capability> capabilities);
        FileDownloader GetFileDownloader(DownloadSpecification specification, DownloaderConfig config = null);
    }

    /// <summary>
    /// A client of one base address ("https://{subdomain}.{controlplane}/sf/v3"). It keeps the
    /// credentials that its queries present to the store: an OAuth access token or an AuthId.
    /// </summary>
    public class MeldaRixClient : IMeldaRixClient
    {
        private readonly List<Func<HttpRequestMessage, Redirection, EventHandlerResponse>> _changeDomainHandlers =
            new List<Func<HttpRequestMessage, Redirection, EventHandlerResponse>>();
        private readonly Dictionary<string, ICredentials> _credentials = new Dictionary<string, ICredentials>(StringComparer.OrdinalIgnoreCase);

        public MeldaRixClient(string baseUri, Configuration config = null)
        {
            BaseUri = new Uri(baseUri);
            Configuration = config ?? Configuration.Default();
            Items = new ItemsEntity(this);
            Accounts = new AccountsEntity(this);
            Capabilities = new CapabilitiesEntity(this);
        }

        public Uri BaseUri { get; private set; }
        public Configuration Configuration { get; }
        public IItemsEntity Items { get; }
        public AccountsEntity Accounts { get; }
        public CapabilitiesEntity Capabilities { get; }

        internal string AccessToken { get; private set; }
        internal string AuthenticationId { get; private set; }

        /// <summary>
        /// The provider segment of an API address: "sf" for https://host/sf/v3.
        /// </summary>
        public static string GetProvider(Uri uri)
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/');
            return segments.Length > 1 ? segments[0] : string.Empty;
        }

        /// <summary>
        /// Windows credentials for a redirected host, which the store asks for on the requests to
        /// a restricted zone's proxy.
        /// </summary>
        public void AddCredentials(Uri uri, string authenticationType, ICredentials credentials)
        {
            lock (_credentials)
            {
                _credentials[uri.Host] = credentials;
            }
        }

        internal NetworkCredential CredentialsFor(Uri uri)
        {
            ICredentials credentials;
            lock (_credentials)
            {
                return _credentials.TryGetValue(uri.Host, out credentials) ? credentials.GetCredential(uri, "Basic") : null;
            }
        }

        public void AddChangeDomainHandler(Func<HttpRequestMessage, Redirection, EventHandlerResponse> handler)
        {
            lock (_changeDomainHandlers)
            {
                _changeDomainHandlers.Add(handler);
            }
        }

        /// <summary>
        /// Tells the registered handlers of a redirection (they add the credentials of its host).
        /// The client stays on its own host: every job and service shares it, and the requests to
        /// a redirected folder name the proxy's address themselves.
        /// </summary>
        public void OnChangeDomain(HttpRequestMessage requestMessage, Redirection redirection)
        {
            List<Func<HttpRequestMessage, Redirection, EventHandlerResponse>> handlers;
            // Jobs on other threads add handlers meanwhile.
            lock (_changeDomainHandlers)
            {
                handlers = _changeDomainHandlers.ToList();
            }

            foreach (var handler in handlers)
            {
                handler(requestMessage, redirection);
            }
        }

        public void AddOAuthCredentials(Security.Authentication.OAuth2.OAuthToken token)
        {
            AccessToken = token.AccessToken;
        }

        public void AddAuthenticationId(Uri host, string authenticationId, string path = "", string cookieName = "SFAPI_AuthId")
        {
            AuthenticationId = authenticationId;
        }

        public void ClearCredentialsAndCookies()
        {
            AccessToken = null;
            AuthenticationId = null;
        }

        /// <summary>
        /// Saves the capability lookup before a transfer; the local store needs none.
        /// </summary>
        public void SetCachedCapabilities(Uri uri, IEnumerable<Capability> capabilities)
        {
        }

        public FileDownloader GetFileDownloader(DownloadSpecification specification, DownloaderConfig config = null)
        {
            return new FileDownloader(this, specification, config);
        }

        public virtual void Execute(IQuery query)
        {
            ((Query)query).Run(this);
        }

        public virtual Stream Execute(IQuery<Stream> query)
        {
            return ((Query<Stream>)query).Run(this);
        }

        public virtual Stream Execute(IStreamQuery query)
        {
            return ((Query<Stream>)query).Run(this);
        }

        public virtual T Execute<T>(IQuery<T> query) where T : class
        {
            return ((Query<T>)query).Run(this);
        }
    }

    public class InternalMeldaRixClient : MeldaRixClient, IInternalMeldaRixClient
    {
        public InternalMeldaRixClient(string baseUri, Configuration config = null) : base(baseUri, config)
        {
            Devices = new DevicesEntity(this);
            Users = new UsersEntity(this);
            Sessions = new SessionsEntity(this);
            Shares = new SharesEntity(this);
            FileLock = new FileLockEntity(this);
            PowerTools = new PowerToolsEntity(this);
        }

        public DevicesEntity Devices { get; }
        public UsersEntity Users { get; }
        public SessionsEntity Sessions { get; }
        public SharesEntity Shares { get; }
        public FileLockEntity FileLock { get; }
        public PowerToolsEntity PowerTools { get; }
    }

    public class Configuration
    {
        public string ToolName { get; set; }
        public string ToolVersion { get; set; }
        public string UserAgent { get; set; }
        public IEnumerable<CultureInfo> SupportedCultures { get; set; }
        public IDictionary<string, IEnumerable<ClientCapability>> ClientCapabilities { get; set; }
        public IWebProxy ProxyConfiguration { get; set; }
        public ILogger Logger { get; set; }
        public int HttpTimeout { get; set; }

        public static Configuration Default()
        {
            return new Configuration { Logger = new DefaultLogger(), HttpTimeout = 100000 };
        }
    }
}

namespace MeldaRix.Api.Client.Events
{
    public class EventHandlerResponse
    {
        public Redirection Redirection { get; private set; }

        public static EventHandlerResponse Redirect(Redirection redirection)
        {
            return new EventHandlerResponse { Redirection = redirection };
        }
    }
}

namespace MeldaRix.Api.Client.Credentials
{
    public interface ICredentialCache
    {
    }
}

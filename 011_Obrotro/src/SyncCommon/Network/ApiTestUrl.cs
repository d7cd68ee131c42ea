using System;
using System.Net;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using SyncCommon.Events.Models.State.Authentication;

namespace SyncCommon.Network
{
    /// <summary>
    /// The availability test: asks the API root of the configured account. Any HTTP answer, an
    /// error status included, means the network is up. With no account configured there is nothing
    /// to ask, and the test passes.
    /// </summary>
    public class ApiTestUrl : IAvailabilityTest
    {
        private const int TimeoutMs = 10000;

        private readonly ISyncEventService _eventService;
        private Uri _url;

        public ApiTestUrl(ISyncEventService eventService)
        {
            _eventService = eventService;
            _url = ConfiguredUrl();
            // A new token may belong to another account, and so to another API host.
            eventService.Subscribe(new SyncEventHandler<MeldaRixTokenIsSetEvent>(e => UpdateUrl()));
        }

        public Task<bool> CheckNetworkUp()
        {
            var url = _url;
            if (url == null)
            {
                return Task.FromResult(true);
            }

            // The timeout holds only for the blocking call, so it runs on a pool thread.
            return Task.Run(() =>
            {
                var request = WebRequest.CreateHttp(url);
                request.Method = "HEAD";
                request.Timeout = TimeoutMs;
                try
                {
                    using (request.GetResponse())
                    {
                        return true;
                    }
                }
                catch (WebException e)
                {
                    using (e.Response)
                    {
                        return e.Response != null;
                    }
                }
            });
        }

        public void Dispose()
        {
        }

        private static Uri ConfiguredUrl()
        {
            var subdomain = Settings.Settings.User.Subdomain;
            var tld = Settings.Settings.User.Tld;
            return string.IsNullOrEmpty(subdomain) || string.IsNullOrEmpty(tld) ? null : new Uri($"https://{subdomain}.{tld}/sf/v3/");
        }

        private void UpdateUrl()
        {
            var url = ConfiguredUrl();
            if (url != _url)
            {
                _url = url;
                _eventService.Publish(new ApiTestUrlConfiguredEvent());
            }
        }
    }
}

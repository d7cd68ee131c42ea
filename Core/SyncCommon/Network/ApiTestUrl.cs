using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using SyncCommon.Events.Models.State.Authentication;

namespace SyncCommon.Network
{
    /// <summary>
    /// The availability test: asks the API of the configured account for its sign-in information.
    /// Any answer of the API, an error included, means the network is up. With no account
    /// configured there is nothing to ask, and the test passes.
    /// </summary>
    public class ApiTestUrl : IAvailabilityTest
    {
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

            // The request blocks, so it runs on a pool thread.
            return Task.Run(() =>
            {
                try
                {
                    new MeldaRixClient(url.AbsoluteUri).Accounts.GetSSOInfo(Settings.Settings.User.Subdomain).Execute();
                    return true;
                }
                catch (ODataException)
                {
                    return true;
                }
                catch (WebAuthenticationException)
                {
                    return true;
                }
                catch (Exception)
                {
                    return false;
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

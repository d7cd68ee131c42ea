/*
 * Creates a MeldaRixApi for a given ApiUsage whenever a client is available, sharing one optional
 * event detector across the APIs it creates.
 */
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// Hands out a new MeldaRixApi per request, bound to the current client and the shared event
    /// detector.
    /// </summary>
    public class MeldaRixApiProvider : IMeldaRixApiProvider
    {
        private readonly Obrotro.Sync.Service.Authentication.IMeldaRixClientProvider _sfClientProvider;
        private readonly SelfInducedEventDetector _ensEventDetector;
        public MeldaRixApiProvider(Obrotro.Sync.Service.Authentication.IMeldaRixClientProvider sfClientProvider, SelfInducedEventDetector ensEventDetector = null)
        {
            _sfClientProvider = sfClientProvider;
            _ensEventDetector = ensEventDetector;
        }

        /// <summary>
        /// Each successful call builds a new MeldaRixApi around the provider's current client.
        /// Without a client it returns false with a null API.
        /// </summary>
        public bool TryGet(JalvaRa.API.ApiUsage apiUsage, out MeldaRixApi sfApi)
        {
            global::MeldaRix.Api.Client.IInternalMeldaRixClient sfClient;
            if (_sfClientProvider.TryGet(out sfClient))
            {
                sfApi = new MeldaRixApi(sfClient, _ensEventDetector, apiUsage);
                return true;
            }
            sfApi = null;
            return false;
        }
    }
}

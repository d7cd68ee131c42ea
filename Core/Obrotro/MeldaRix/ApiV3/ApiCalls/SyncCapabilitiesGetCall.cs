/*
 * Reads the account preferences and copies selected fields into a SyncCapabilitiesGetResponse. The
 * projection happens inside Query, so the query already yields the final type and Result returns
 * it unchanged. The call takes no parameters, so validation always passes.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Asks MeldaRix if administrator features are configured or not
    /// </summary>
    public class SyncCapabilitiesGetCall : IApiCall<SyncCapabilitiesGetResponse, SyncCapabilitiesGetResponse>
    {
        public IQuery<SyncCapabilitiesGetResponse> Query(IInternalMeldaRixClient api)
        {
            // Project maps the preferences result into the response type, which is why both type
            // parameters of this call are the same.
            return api.Accounts.GetPreferences().Project(preferences => new SyncCapabilitiesGetResponse
            {
                EnableAutoUpdate = preferences.EnableAutoUpdate,
                CanaryMaxVersion = preferences.CanaryMaxVersion,
                EnableSync = preferences.EnableSync,
                EnableFileLocking = preferences.EnableFileLocking,
                MacCanaryMaxVersion = preferences.MacCanaryMaxVersion,
                ConcurrentTransferLimit = preferences.ConcurrentTransferLimit,
                RequireLoginOnDownload = preferences.RequireLoginOnDownload
            });
        }

        public SyncCapabilitiesGetResponse Result(SyncCapabilitiesGetResponse result)
        {
            // Nothing is left to convert; the projection in Query already built the response.
            return result; 
        }

        public bool ValidateParameters()
        {
            return true;
        }

        public string ParametersToString()
        {
            // There are no format arguments, so this returns the literal text unchanged.
            return string.Format("ApiCall SyncCapabilitiesGet: ");
        }
    }

    /// <summary>
    /// Each value is copied straight from the account preferences, including any nulls; the
    /// nullable types let callers tell a missing setting from false or zero.
    /// </summary>
    public class SyncCapabilitiesGetResponse
    {
        public bool? EnableAutoUpdate { get; internal set; }
        public string CanaryMaxVersion { get; internal set; }
        public bool? EnableSync { get; internal set; }
        public bool? EnableFileLocking { get; internal set; }
        public string MacCanaryMaxVersion { get; internal set; }
        public int? ConcurrentTransferLimit { get; internal set; }
        public bool? RequireLoginOnDownload { get; internal set; }
    }
}

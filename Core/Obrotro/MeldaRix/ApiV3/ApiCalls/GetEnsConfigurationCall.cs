/*
 * Fetches the account's ENS subscriber configuration and reduces it to a single remote-change poll
 * interval. Query builds a request that takes no arguments, and Result maps the returned model.
 * Validation always passes because the call has no parameters.
 */
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Turns the subscriber configuration into one poll interval.
    /// </summary>
    public class GetEnsConfigurationCall : IApiCall<EnsSubscriberConfiguration, EnsConfigurationResponse>
    {
        public IQuery<EnsSubscriberConfiguration> Query(IInternalMeldaRixClient sfClient)
        {
            return sfClient.Accounts.GetEnsSubscriberConfiguration();
        }

        public EnsConfigurationResponse Result(EnsSubscriberConfiguration apiModel)
        {
            // Fractional seconds are dropped before multiplying, e.g. a 30.7 s interval with a
            // count of 4 gives 120 s.
            var recommendedPollingSyncInterval = (int) apiModel.RecommendedPollingSyncInterval.TotalSeconds;
            // A fail-safe count of zero makes the product zero, so the resulting interval is
            // TimeSpan.Zero.
            var failSafePollingCount = apiModel.FailSafePollingCount;
            return new EnsConfigurationResponse
            {
                RemoteChangePollInterval = TimeSpan.FromSeconds(recommendedPollingSyncInterval * failSafePollingCount)
            };
        }

        public bool ValidateParameters()
        {
            return true;
        }

        public string ParametersToString()
        {
            // The logged text is fixed because the call has no parameters to report.
            return string.Format("ApiCall {0}", "GetEnsConfigurationCall");
        }
    }

    public class EnsConfigurationResponse
    {
        /// <summary>
        /// Set only by Result, as the whole-second product of the recommended interval and the
        /// fail-safe count.
        /// </summary>
        public TimeSpan RemoteChangePollInterval { get; set; }
    }
}

/*
 * Maps the account's Outlook link-expiration setting onto plugin account settings. When the server
 * returns a setting, both its value and its locked flag are used. When it returns none, the
 * default falls back to the named Never entry and stays unlocked. The call takes no parameters.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using JalvaRa.Utils;
using Obrotro.MeldaRix.Services;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Reads only LinkExpiration; other Outlook fields are not selected.
    /// </summary>
    public class GetOutlookInformationCall : IApiCall<OutlookInformation, OutlookPluginAccountSettings>
    {
        public IQuery<OutlookInformation> Query(IInternalMeldaRixClient api)
        {
            // Because of this Select, Result can rely only on LinkExpiration being filled.
            return api.Accounts.GetOutlookInformation().Select(oi => oi.LinkExpiration);
        }

        public OutlookPluginAccountSettings Result(OutlookInformation result)
        {
            var outlookPluginAccountSettings = new OutlookPluginAccountSettings();
            // Without a server setting the default is the Never entry and the setting is unlocked.
            outlookPluginAccountSettings.LinkExpirationDefault = result.LinkExpiration != null
                ? result.LinkExpiration.Value
                : NamedEnums.LinkAcessExpirationNamedEnum[LinkAcessExpiration.Never];
            // Both fields test the same null check, so they come either both from the server or
            // both from the fallback.
            outlookPluginAccountSettings.LinkExpirationLocked = result.LinkExpiration != null ? result.LinkExpiration.Locked : false;
            return outlookPluginAccountSettings;
        }

        public bool ValidateParameters()
        {
            return true;
        }

        public string ParametersToString()
        {
            return string.Empty;
        }
    }
}

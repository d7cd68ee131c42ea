/*
 * Picks the authentication type for the user's subdomain by making up to two anonymous service
 * calls, starting from OAuth as the fallback. A RequireWebpop answer of true settles on Forms and
 * skips the second call; otherwise GetSsoInfo entries are scanned for known SAML type keys. The
 * subdomain and top-level domain come from the shared user settings, which must be filled before
 * the call. Call errors are only logged, so the result falls back rather than failing.
 */
namespace Obrotro.MeldaRixSync.Config.UI
{
    using System;
    using System.Linq;
    using Obrotro.MeldaRix.ApiV3;
    using Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous;
    using JalvaRa.Diagnostics;
    using meldaRix = JalvaRa.SyncEngine;
    using syncCommon = SyncCommon.Settings;

    /// <summary>
    /// IDP auth helper.
    /// </summary>
    public class AuthTypeHelper
    {
        /// <summary>
        /// Compared case-insensitively against each SSO entry's raw auth type: only the forms key
        /// leads to Forms, and the other four all count as ADFS.
        /// </summary>
        internal const string KEYS_SAML_BASIC = "saml-adfs-basic";
        internal const string KEYS_SAML_INTEGRATED = "saml-adfs-integrated";
        internal const string KEYS_SAML_BASIC_POST = "saml-adfs-basic-post";
        internal const string KEYS_SAML_INTEGRATED_POST = "saml-adfs-integrated-post";
        internal const string KEYS_SAML_FORMS = "saml-unk-forms";

        /// <summary>
        /// Retrieve authentication type for authrozation.
        /// </summary>
        /// <param name="currentAuthType">current authentication setting.</param>
        /// <returns>applicable authentication type.</returns>
        public static meldaRix.SfAuthenticationType RetrieveAuthenticationType(meldaRix.SfAuthenticationType currentAuthType)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Set the defautl fallback position to Oauth
            meldaRix.SfAuthenticationType authTypeToReturn = meldaRix.SfAuthenticationType.OAuth;

            trace.Log(string.Format("Subdomain: {0}", syncCommon.Settings.User.Subdomain));
            // A null or empty user Tld falls back to the app's default Tld.
            MeldaRixApi meldaRixApi = new MeldaRixApi(
                "g",
                string.IsNullOrEmpty(syncCommon.Settings.User.Tld) ? syncCommon.AppSettings.MeldaRix.DefaultTld : syncCommon.Settings.User.Tld,
                JalvaRa.API.ApiUsage.UI);

            // Request RequireWebpop
            var requireWebpopResponse = meldaRixApi.ExecuteCall(new RequireWebpopCall()
            {
                Subdomain = syncCommon.Settings.User.Subdomain
            });
            // On an error the result stays OAuth and GetSsoInfo is still tried.
            if (!requireWebpopResponse.IsError)
            {
                if (requireWebpopResponse.Value.RequireWebpop)
                {
                    trace.Log("RequireWebpop is true => will use Forms Auth");
                    authTypeToReturn = meldaRix.SfAuthenticationType.Forms;
                }
            }
            else
            {
                trace.Error("The 'requirewebpop' call returned ErrorCode = {0}, ErrorMessage = {1}", requireWebpopResponse.Error.CodeString, requireWebpopResponse.Error.Message);
            }

            // Call GetSsoInfo if we the result of requirewebpop call did not say to revert to Forms
            if (authTypeToReturn != meldaRix.SfAuthenticationType.Forms)
            {
                // Declared outside the loop so the log after it reports the last entry examined,
                // or empty strings when there were none.
                var authType = string.Empty;
                var url = string.Empty;

                var ssoInfoResponse = meldaRixApi.ExecuteCall(new GetSsoInfoCall()
                {
                    Subdomain = syncCommon.Settings.User.Subdomain
                });
                if (!ssoInfoResponse.IsError)
                {
                    // No entries is only logged; the loop then does nothing and OAuth remains.
                    if (ssoInfoResponse.Value.SsoEntries.Count() == 0)
                    {
                        trace.Error("The 'getssoinfo' call returned no SSO values; default auth will be used");
                    }

                    // A forms entry stops the scan at once, while an ADFS entry sets the result
                    // and keeps scanning, so a later forms entry still wins. For example, [basic,
                    // forms] gives Forms, and [basic, unknown] gives SamlIntegrated when the
                    // current type is not PassiveAuth. Unrecognized types leave the result
                    // unchanged.
                    foreach (var ssoInfo in ssoInfoResponse.Value.SsoEntries)
                    {
                        authType = ssoInfo.AuthTypeRaw;
                        url = ssoInfo.Url;

                        if (authType.Equals(KEYS_SAML_FORMS, StringComparison.OrdinalIgnoreCase))
                        {
                            trace.Log("Forms entry detected: SAMLType='{0}'; URL='{1}'", authType, url);
                            authTypeToReturn = meldaRix.SfAuthenticationType.Forms;
                            break;
                        }
                        else if (
                            authType.Equals(KEYS_SAML_BASIC, StringComparison.OrdinalIgnoreCase) ||
                            authType.Equals(KEYS_SAML_BASIC_POST, StringComparison.OrdinalIgnoreCase) ||
                            authType.Equals(KEYS_SAML_INTEGRATED, StringComparison.OrdinalIgnoreCase) ||
                            authType.Equals(KEYS_SAML_INTEGRATED_POST, StringComparison.OrdinalIgnoreCase))
                        {
                            trace.Log("SAML ADFS entry detected: SSOType='{0}'; URL='{1}'", authType, url);

                            // SAML ADFS entries map to SamlIntegrated, while an existing PassiveAuth setting is kept.
                            if (currentAuthType == meldaRix.SfAuthenticationType.PassiveAuth)
                            {
                                // The current type is used nowhere else, so PassiveAuth survives
                                // only when an ADFS entry is found; otherwise the result is OAuth
                                // or Forms.
                                authTypeToReturn = meldaRix.SfAuthenticationType.PassiveAuth;
                            }
                            else
                            {
                                authTypeToReturn = meldaRix.SfAuthenticationType.SamlIntegrated;
                            }
                        }
                    }
                }
                else
                {
                    trace.Error("The 'getssoinfo' call returned ErrorCode = {0}, ErrorMessage = {1}; default auth will be used", ssoInfoResponse.Error.CodeString, ssoInfoResponse.Error.Message);
                }

                // authType and url may come from an unrecognized entry rather than the one that
                // set the result.
                trace.Log("The chosen auth type based on 'getssoinfo' processing is {0} (SAMLType='{1}'; URL='{2}')", authTypeToReturn, authType, url);
            }

            trace.Log("Retrieved AuthType: {0}", authTypeToReturn);
            trace.Exit();
            return authTypeToReturn;
        }
    }
}

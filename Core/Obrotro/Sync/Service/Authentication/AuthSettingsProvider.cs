/*
 * Supplies authentication settings by layering caller overrides over values from the sync settings
 * wrapper. Override properties, such as those set by CreateAuthSettingsProvider, win whenever
 * non-empty. Otherwise the Preconfigured getters derive the subdomain and app control plane from
 * the configured sync account ID, and the LastAuthenticated getters read the stored user name,
 * subdomain and TLD. On the preconfigured path the API control plane falls back to the app control
 * plane. The class also maps the configured auth type onto redirect and SAML flags and builds a
 * client for the global endpoint.
 */
using System;
using System.Net;
using System.Reflection;
using Obrotro.MeldaRix.Sync.Authentication;
using MeldaRix.Api.Client;
using SimpleInjector;
using JalvaRa.Diagnostics;
using JalvaRa.Network;
using JalvaRa.Utils;
using static SyncCommon.Settings.Settings;

namespace Obrotro.Sync.Service.Authentication
{
    public class AuthSettingsProvider : ISyncAuthSettingsProvider, IAuthSettingsProvider
    {
        private readonly ISyncSettingsWrapper _syncSettingsWrapper;

        public string UsernameOverride { get; set; }
        public string SubdomainOverride { get; set; }
        public string AppControlPlaneOverride { get; set; }
        public string ApiControlPlaneOverride { get; set; }

        public string OAuthClientId
        {
            get { return _syncSettingsWrapper.GetSyncClientId(); }
        }

        public string OAuthClientSecret
        {
            get { return _syncSettingsWrapper.GetSyncClientSecret(); }
        }

        /// <summary>
        /// Builds a new SimpleInjector container on each call just to resolve the provider with its
        /// wrapper dependency, and Verify makes a registration problem surface here. A null
        /// argument leaves its override null, so that setting falls through to configuration.
        /// </summary>
        public static IAuthSettingsProvider CreateAuthSettingsProvider(string username = null, string subdomain = null,
            string appControlPlane = null, string apiControlPlane = null)
        {
            var container = new Container();
            container.Register<ISyncSettingsWrapper, SyncSettingsWrapper>(Lifestyle.Transient);
            container.Register<ISyncAuthSettingsProvider, AuthSettingsProvider>(Lifestyle.Transient);
            container.Verify();

            var provider = container.GetInstance<ISyncAuthSettingsProvider>();
            provider.UsernameOverride = username;
            provider.SubdomainOverride = subdomain;
            provider.AppControlPlaneOverride = appControlPlane;
            provider.ApiControlPlaneOverride = apiControlPlane;

            return provider;
        }

        public AuthSettingsProvider(ISyncSettingsWrapper syncSettingsWrapper)
        {
            _syncSettingsWrapper = syncSettingsWrapper;
        }

        /// <summary>
        /// A null or empty override defers to the account ID, which is split into the subdomain and
        /// a discarded second part; with neither an override nor an account ID the result is the
        /// empty string.
        /// </summary>
        public string GetPreconfiguredSubdomain()
        {
            var subdomain = SubdomainOverride ?? string.Empty;
            if (string.IsNullOrEmpty(subdomain))
            {
                var accountId = _syncSettingsWrapper.GetSyncAccount();
                if (!string.IsNullOrEmpty(accountId))
                {
                    string tld;
                    Utils.GetMeldaRixAccountComponents(accountId, out subdomain, out tld);
                }
            }
            return subdomain;
        }

        /// <summary>
        /// Unlike the subdomain getter, this falls back to the default TLD, but only when no
        /// account ID is configured; with an account ID, the second part of the split is used as it
        /// is.
        /// </summary>
        public string GetPreconfiguredAppControlPlane()
        {
            var appControlPlane = AppControlPlaneOverride ?? string.Empty;
            if (string.IsNullOrEmpty(appControlPlane))
            {
                var accountId = _syncSettingsWrapper.GetSyncAccount();
                if (!string.IsNullOrEmpty(accountId))
                {
                    string subdomain;
                    Utils.GetMeldaRixAccountComponents(accountId, out subdomain, out appControlPlane);
                }
                else
                {
                    appControlPlane = _syncSettingsWrapper.GetDefaultTld();
                }
            }
            return appControlPlane;
        }

        /// <summary>
        /// For example, with no API override and an account-derived app control plane X, both
        /// control planes resolve to X.
        /// </summary>
        public string GetPreconfiguredApiControlPlane()
        {
            return !string.IsNullOrEmpty(ApiControlPlaneOverride) ? ApiControlPlaneOverride : GetPreconfiguredAppControlPlane();
        }

        /// <summary>
        /// Empty unless the auth type is SamlIntegrated, so a configured SAML provider is ignored
        /// under any other auth type.
        /// </summary>
        public string GetPreconfiguredSamlProvider()
        {
            return _syncSettingsWrapper.GetAuthType() != PolicySettings.AuthType.SamlIntegrated
                ? string.Empty 
                : _syncSettingsWrapper.GetSamlProvider();
        }

        public string GetLastAuthenticatedUsername()
        {
            if (!string.IsNullOrEmpty(UsernameOverride))
            {
                return UsernameOverride;
            }

            return _syncSettingsWrapper.GetConfiguredUserName();
        }

        public string GetLastAuthenticatedSubdomain()
        {
            if (!string.IsNullOrEmpty(SubdomainOverride))
            {
                return SubdomainOverride;
            }

            return _syncSettingsWrapper.GetConfiguredSubdomain();
        }

        /// <summary>
        /// Falls back from the override to the stored TLD and then to the default TLD;
        /// GetLastAuthenticatedApiControlPlane has no default step and stops at the stored TLD.
        /// </summary>
        public string GetLastAuthenticatedAppControlPlane()
        {
            var appControlPlane = AppControlPlaneOverride ?? string.Empty;
            if (string.IsNullOrEmpty(appControlPlane))
            {
                appControlPlane = _syncSettingsWrapper.GetConfiguredTld();
                if (string.IsNullOrEmpty(appControlPlane))
                {
                    appControlPlane = _syncSettingsWrapper.GetDefaultTld();
                }
            }
            return appControlPlane;
        }

        public string GetLastAuthenticatedApiControlPlane()
        {
            if (!string.IsNullOrEmpty(ApiControlPlaneOverride))
            {
                return ApiControlPlaneOverride;
            }

            return _syncSettingsWrapper.GetConfiguredTld();
        }

        public string GetDefaultAppControlPlane()
        {
            return _syncSettingsWrapper.GetDefaultTld();
        }

        /// <summary>
        /// Three-valued: null when no auth type is configured, false for InBrowser, and true for
        /// every other type, including SamlIntegrated.
        /// </summary>
        public bool? RedirectToIdp()
        {
            var authType = _syncSettingsWrapper.GetAuthType();

            if (authType == null) return null;

            return authType != PolicySettings.AuthType.InBrowser;
        }

        /// <summary>
        /// Null when no auth type is set, and true only for SamlIntegrated.
        /// </summary>
        public bool? AlwaysAttemptSamlIntegrated()
        {
            var authType = _syncSettingsWrapper.GetAuthType();

            if (authType == null) return null;

            return authType == PolicySettings.AuthType.SamlIntegrated;
        }

        public string GetCustomSecret()
        {
            return _syncSettingsWrapper.GetCustomSharedSecret();
        }

        /// <summary>
        /// Builds the base URI from "g" as the subdomain and the preconfigured app control plane.
        /// No credentials are attached here, unlike the per-account client in AuthIdHelper.
        /// </summary>
        public IMeldaRixClient GetGlobalMeldaRixClient()
        {
            var appControlPlane = GetPreconfiguredAppControlPlane();
            var globalBaseUri = string.Format(AuthenticationServiceConstants.BASE_URI_FORMAT, "g", appControlPlane);
            var config = DefaultMeldaRixClientConfigBuilder.GetMeldaRixClientConfiguration();
            return new MeldaRixClient(globalBaseUri, config);
        }

        /// <summary>
        /// Each returned delegate forwards the URL along with the fixed extra arguments null and
        /// false.
        /// </summary>
        public Func<string, HttpWebRequest> GetWebRequestFactory()
        {
            return url =>
            {
                return HttpWebRequestFactory.CreateWebRequest(url, null, false);
            };
        }

        /// <summary>
        /// Opens and closes a trace scope around the exception so it is recorded in the diagnostics
        /// log under this method.
        /// </summary>
        public void LogException(Exception exception)
        {
            var traceMethod = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            traceMethod.Except(exception);
            traceMethod.Exit();
        }
    }
}

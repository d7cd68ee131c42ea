/*
 * Contract a login form implements: it hands out a webpop control, then gets success or failure
 * from the webpop and SAML paths, the OAuth token once obtained, and notice around each API call.
 */
namespace Obrotro.MeldaRix.Sync.Authentication
{
    using System;

    using global::MeldaRix.Api.Client.Security.Authentication.OAuth2;

    public interface IAuthenticationForm
    {
        IWebpop ActivateWebpopControl();

        // Webpop-specific events

        void OnWebpopSuccess(OAuthAuthorizationCode authCode);

        void OnWebpopFailure(Exception exception);

        // SAML-specific events

        void OnSamlBegin();

        void OnSamlSuccess(SamlAuthenticationResponse samlResult);

        void OnSamlFailure(Exception exception);

        // API-related authentication events

        void OnOAuthTokenObtained(OAuthToken token, bool throughWebPop = false);

        // General events

        void OnBeginApiCall();

        void OnEndApiCall();
    }
}

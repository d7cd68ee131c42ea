/*
 * Result of a webpop login: Success tells whether AuthCode holds an authorization code or Error
 * holds the OAuth error.
 */
using System;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class WebpopFinishedEventArgs : EventArgs
    {
        public bool Success { get; internal set; }
        public OAuthAuthorizationCode AuthCode { get; internal set; }
        public OAuthError Error { get; internal set; }

        public WebpopFinishedEventArgs()
        {
        }
    }
}

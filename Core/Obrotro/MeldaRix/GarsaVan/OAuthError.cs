/*
 * Failure kinds: WebpopLoginFailed, and expiry of the access token or the refresh token.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    public enum OAuthError
    {
        WebpopLoginFailed,
        AccessTokenExpired,
        RefreshTokenExpired
    }
}

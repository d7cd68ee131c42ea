using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using Obrotro.MeldaRix.Sync.Authentication;
using System.Threading.Tasks;

namespace Obrotro.Sync.Service.Authentication
{
  
  /// <summary>
  /// Try* methods return at once without waiting. The async getters wait until a token is set.
  /// SetOAuthToken throws on failure, after publishing MeldaRixTokenClearedEvent.
  /// </summary>
  public interface ISyncAuthenticationService
  {
    bool TryGetAuthId(out string authId);
    Task<string> GetAuthId();

    bool TryGetServiceTokenConfig(out ServiceTokenConfig config);
    Task<ServiceTokenConfig> GetServiceTokenConfig();

    Task<string> GetOAuthToken();

    void SetOAuthToken(OAuthToken token);
    void SetOAuthToken(OAuthAuthorizationCode code);
    void SetOAuthToken(SamlAuthenticationResponse saml);
    void ClearOAuthToken();
  }
}

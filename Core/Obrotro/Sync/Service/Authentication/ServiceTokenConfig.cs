/*
 * Carries a token's subdomain and app and API control planes, copied once from an OAuthToken so
 * later token changes don't reach it.
 */
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace Obrotro.Sync.Service.Authentication
{
  public class ServiceTokenConfig
  {
    public string Subdomain { get; internal set; }
    public string ApiControlPlane { get; internal set; }
    public string AppControlPlane { get; internal set; }

    internal ServiceTokenConfig()
    {
    }

    /// <summary>
    /// A null token throws NullReferenceException here.
    /// </summary>
    internal ServiceTokenConfig(OAuthToken token)
    {
      Subdomain = token.Subdomain;
      AppControlPlane = token.ApplicationControlPlane;
      ApiControlPlane = token.ApiControlPlane;
    }
  }
}

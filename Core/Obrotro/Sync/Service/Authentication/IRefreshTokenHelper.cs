/*
 * Refreshes a service token through a supplied OAuth service; SyncAuthenticationService treats a
 * null result as failure.
 */
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using System.Threading.Tasks;

namespace Obrotro.Sync.Service.Authentication
{
  interface IRefreshTokenHelper
  {
    Task<ServiceToken> RefreshToken(IOAuthService oAuthService, ServiceToken serviceToken);
  }
}

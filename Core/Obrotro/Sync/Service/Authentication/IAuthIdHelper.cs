/*
 * Declares one async call returning an auth ID; SyncAuthenticationService rejects null or empty
 * results.
 */
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using System.Threading.Tasks;

namespace Obrotro.Sync.Service.Authentication
{
  internal interface IAuthIdHelper
  {
    Task<string> GetAuthId();
  }
}

/*
 * Extends the auth settings provider with settable overrides for username, subdomain, and the app
 * and API control planes.
 */
using Obrotro.MeldaRix.Sync.Authentication;

namespace Obrotro.Sync.Service.Authentication
{
  internal interface ISyncAuthSettingsProvider : IAuthSettingsProvider
  {
    string UsernameOverride { get; set; }
    string SubdomainOverride { get; set; }
    string AppControlPlaneOverride { get; set; }
    string ApiControlPlaneOverride { get; set; }
  }
}

/*
 * SyncAuthenticationService passes auth ID, subdomain and API control plane here, and calls Clear
 * on reset.
 */
namespace Obrotro.Sync.Service.Authentication
{
  public interface IMeldaRixClientUpdater
  {
    void UpdateMeldaRixClient(string authId, string subdomain, string apiControlPlane);
    void Clear();
  }
}

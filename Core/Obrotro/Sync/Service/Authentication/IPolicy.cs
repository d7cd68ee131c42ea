/*
 * Exposes the shared secret, optional auth type, SAML provider and sync account settings.
 */
namespace Obrotro.Sync.Service.Authentication
{
    public interface IPolicy
    {
        string GetCustomSharedSecret();
        
        JalvaRa.Policies.Policy.AuthType? GetAuthType();

        string GetSamlProvider();

        string GetSyncAccount();
    }
}

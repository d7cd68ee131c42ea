/*
 * Abstracts reading the stored token, TLD, subdomain, username, client credentials and policy
 * values, and writing the token; SyncAuthenticationService stores the serialized token here and
 * writes null to clear it.
 */
using SyncCommon.Settings;

namespace Obrotro.Sync.Service.Authentication
{
  public interface ISyncSettingsWrapper
  {
    string GetConfiguredToken();
    void SetConfiguredToken(string token);
    string GetConfiguredTld();
    string GetConfiguredSubdomain();
    string GetConfiguredUserName();
    string GetSyncClientId();
    string GetSyncClientSecret();
    string GetDefaultTld();
    string GetSyncAccount();
    Settings.PolicySettings.AuthType? GetAuthType();
    string GetCustomSharedSecret();
    string GetSamlProvider();
  }
}

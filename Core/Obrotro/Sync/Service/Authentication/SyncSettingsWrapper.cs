/*
 * Passes each call straight through to settings: token, TLD, subdomain and username come from user
 * settings; client ID, secret and default TLD from app settings; sync account, auth type, shared
 * secret and SAML provider from policy settings.
 */
using SyncCommon.Settings;

namespace Obrotro.Sync.Service.Authentication
{
  internal class SyncSettingsWrapper : ISyncSettingsWrapper
  {
    public string GetConfiguredToken() => Settings.User.Token;
    /// <summary>
    /// Passing null here is how a token clear removes the stored token.
    /// </summary>
    public void SetConfiguredToken(string token) => Settings.User.Token = token;
    public string GetConfiguredTld() => Settings.User.Tld;
    public string GetConfiguredSubdomain() => Settings.User.Subdomain;
    public string GetConfiguredUserName() => Settings.User.UserName;
    public string GetSyncClientId() => AppSettings.MeldaRix.ClientId;
    public string GetSyncClientSecret() => AppSettings.MeldaRix.ClientSecret;

    public string GetDefaultTld() => AppSettings.MeldaRix.DefaultTld;

    public string GetSyncAccount() => Settings.Policy.SyncAccount;

    public Settings.PolicySettings.AuthType? GetAuthType() => Settings.Policy.AuthenticationType;

    public string GetCustomSharedSecret() => Settings.Policy.CustomSharedSecret;
    public string GetSamlProvider() => Settings.Policy.SamlProvider;

  }
}

/*
 * Saves and restores how to authenticate to each zone, keyed by the URI's host, on top of a zone
 * key/value store. Each per-zone method first sets the store's Host so the reads and writes that
 * follow land in that zone's subkey. The auth method is stored as the enum name. For domain
 * credentials the domain, the username and a password encrypted through ICryptoSecureString are
 * stored as well, and the password is decrypted again on read.
 */
using System;
using System.Net;
using System.Security;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;
using SyncCommon.Utils;

namespace SyncCommon.Settings.PersistStorage
{
    internal class ZoneCredentialStore : IZoneCredentialStore
    {
        internal enum ZoneAuthMethod
        {
            WindowsIdentity,
            DomainCredentials
        }

        internal const string AuthMethod = "AuthMethod";
        internal const string Domain = "Domain";
        internal const string Username = "Username";
        internal const string Password = "EncryptedPassword";

        private readonly IZoneKeyValueStore _zoneKeyValueStore;
        private readonly ICryptoSecureString _cryptoSecureString;

        private readonly PersistKey<string> _authMethod = new PersistKey<string>(AuthMethod);
        private readonly PersistKey<string> _domain = new PersistKey<string>(Domain);
        private readonly PersistKey<string> _username = new PersistKey<string>(Username);
        private readonly PersistKey<string> _password = new PersistKey<string>(Password);

        public ZoneCredentialStore(IZoneKeyValueStore zoneKeyValueStore, ICryptoSecureString cryptoSecureString)
        {
            _zoneKeyValueStore = zoneKeyValueStore;
            _cryptoSecureString = cryptoSecureString;
        }

        public NetworkCredential GetCredentialsForZone(Uri zoneBaseUri)
        {
            // Only the host is used, so zones that differ only by scheme, port or path share one
            // entry.
            _zoneKeyValueStore.Host = zoneBaseUri.Host;

            var authMethodString = _zoneKeyValueStore.GetValue(_authMethod);
            // A missing or empty auth method returns null without reading anything else.
            if (string.IsNullOrEmpty(authMethodString))
            {
                return null;
            }

            NetworkCredential credentails = null;
            try
            {
                // Enum.Parse is case-sensitive here, so "windowsidentity" fails. That failure, and
                // any failure while reading or decrypting the credentials, lands in the empty
                // catch and gives null.
                var authMethod = (ZoneAuthMethod)Enum.Parse(typeof(ZoneAuthMethod), authMethodString);
                switch (authMethod)
                {
                    case ZoneAuthMethod.WindowsIdentity:
                        // WindowsIdentity needs nothing else stored; the current process's default
                        // network credentials are used.
                        credentails = CredentialCache.DefaultNetworkCredentials;
                        break;
                    case ZoneAuthMethod.DomainCredentials:
                        credentails = ReadDomainCredentials();
                        break;
                }
            }
            catch (Exception) {}

            return credentails;
        }

        public void SetZoneAuthToWindowsIdentity(Uri zoneBaseUri)
        {
            _zoneKeyValueStore.Host = zoneBaseUri.Host;

            // Only the method is written. A domain, username or password saved earlier for this
            // host stays in place but is not read while the method is WindowsIdentity.
            _zoneKeyValueStore.SetValue(_authMethod, ZoneAuthMethod.WindowsIdentity.ToString());
        }

        public void SetZoneAuthToDomainCredentials(Uri zoneBaseUri, string domain, string username, SecureString password)
        {
            _zoneKeyValueStore.Host = zoneBaseUri.Host;

            _zoneKeyValueStore.SetValue(_authMethod, ZoneAuthMethod.DomainCredentials.ToString());
            _zoneKeyValueStore.SetValue(_domain, domain);
            _zoneKeyValueStore.SetValue(_username, username);
            // Only the encrypted string is persisted, never the plain password.
            _zoneKeyValueStore.SetValue(_password, _cryptoSecureString.Encrypt(password));
        }

        public void RemoveAllZoneCredentials()
        {
            // Removes every zone at once rather than one host, so Host does not need to be set
            // first.
            _zoneKeyValueStore.DeleteAllZones();
        }

        #region Private methods

        private NetworkCredential ReadDomainCredentials()
        {
            var username = _zoneKeyValueStore.GetValue(_username);
            var encryptedPassword = _zoneKeyValueStore.GetValue(_password);

            NetworkCredential credentials = null;
            // Both the username and the encrypted password must be non-empty; otherwise null is
            // returned even though the stored method is DomainCredentials.
            if (!(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(encryptedPassword)))
            {
                var domain = _zoneKeyValueStore.GetValue(_domain);
                using (var securePassword = _cryptoSecureString.Decrypt(encryptedPassword))
                {
                    // An empty domain builds a credential without one, so "" and a missing domain
                    // behave the same.
                    credentials = string.IsNullOrEmpty(domain) ? new NetworkCredential(username, securePassword) : new NetworkCredential(username, securePassword, domain);
                }
            }

            return credentials;
        }

        #endregion
    }
}

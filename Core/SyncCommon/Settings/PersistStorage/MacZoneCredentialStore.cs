/*
 * Credential store that keeps nothing. GetCredentialsForZone always returns null, so every zone
 * looks as if it has no saved credentials, and the setters and RemoveAllZoneCredentials return
 * without effect.
 */
using System;
using System.Net;
using System.Security;
using SyncCommon.Settings.Interfaces;

namespace SyncCommon.Settings.PersistStorage
{
    internal class MacZoneCredentialStore : IZoneCredentialStore // Not supported
    {
        public NetworkCredential GetCredentialsForZone(Uri zoneBaseUri)
        {
            return null;
        }

        public void SetZoneAuthToWindowsIdentity(Uri zoneBaseUri)
        {
        }

        public void SetZoneAuthToDomainCredentials(Uri zoneBaseUri, string domain, string username, SecureString password)
        {
        }

        public void RemoveAllZoneCredentials()
        {
        }
    }
}

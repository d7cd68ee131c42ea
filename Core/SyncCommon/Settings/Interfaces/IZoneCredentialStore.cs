/*
 * Keeps credentials per zone base Uri, set either to the Windows identity or to a domain, username
 * and SecureString password; lookup returns a NetworkCredential, and all can be cleared.
 */
using System;
using System.Net;
using System.Security;

namespace SyncCommon.Settings.Interfaces
{
    public interface IZoneCredentialStore
    {
        NetworkCredential GetCredentialsForZone(Uri zoneBaseUri);

        void SetZoneAuthToWindowsIdentity(Uri zoneBaseUri);

        void SetZoneAuthToDomainCredentials(Uri zoneBaseUri, string domain, string username,
            SecureString password);

        void RemoveAllZoneCredentials();
    }
}

/*
 * Determines two per-user capabilities, an auto-update flag and a canary maximum version string.
 * Each public Retrieve method takes the first sync user session reported by a SessionManager and
 * impersonates that session's Windows identity to read the value from the user's settings. On
 * success it copies the value to a machine-wide HKLM value through RegistryHelper. When no session
 * exists or the per-user read fails, the value last stored in HKLM is used, so a value read while
 * a user was logged on stays available after logoff. The class is a lazily created singleton whose
 * methods keep no instance state.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using System.Security.Principal;
using JalvaRa.Diagnostics;
using System.Reflection;
using SyncCommon.Settings;
using SyncCommon;
using System.Linq;
using System.Management;

namespace SyncUpdateService
{
    /// <summary>
    /// Retrieves and stores user capabilities (CanaryMaxVersion, EnableAutoUpdate)
    /// </summary>
    class UserCapabilitiesManager
    {
        /// <summary>
        /// Guards only the first creation of the singleton in Instance; the retrieve methods take
        /// no lock.
        /// </summary>
        protected static readonly Object _lock = new object();

        /// <summary>
        /// Volatile so that a thread passing the unlocked null check in Instance sees a fully
        /// constructed object, not a partly published one.
        /// </summary>
        protected static volatile UserCapabilitiesManager _instance = null;

        /// <summary>
        /// Protected so that instances come only from Instance or from subclasses.
        /// </summary>
        protected UserCapabilitiesManager()
        {
        }

        public static UserCapabilitiesManager Instance
        {
            get
            {
                // The first check avoids taking the lock on every access once the instance exists.
                if(_instance == null)
                {
                    lock (_lock)
                    {
                        // The second check, inside the lock, stops two threads that both saw null
                        // from each creating an instance.
                        if(_instance == null)
                        {
                            _instance = new UserCapabilitiesManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns true when the flag was found in HKCU or HKLM; when neither has it the result is
        /// false and the out value is false. Passing a SessionManager lets a caller reuse one
        /// session lookup for both capabilities; with null a new one is created and queried here.
        /// </summary>
        public bool RetrieveRefreshEnableAutoUpdateCapability(out bool enableAutoUpdateCapability, SessionManager sessionManager = null)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool retrievedInAnyWay = false;

            if (sessionManager == null)
            {
                sessionManager = new SessionManager();
                // The session infos must be retrieved before SyncUserSessionIds and
                // SyncUserSessionIdSids are read below.
                sessionManager.RetrieveSyncUserSessionInfos();
            }

            if (sessionManager.SyncUserSessionIds.Count == 0)
            {
                functionTrace.Log("No sync user session found => try read (previously stored) EnableAutoUpdate capability from HKLM");
                if (TryReadEnableAutoUpdateCapabilityFromHklmRegistry(out enableAutoUpdateCapability))
                {
                    functionTrace.Log("EnableAutoUpdate capability found in HKLM");
                    retrievedInAnyWay = true;
                }
                else
                {
                    functionTrace.Log("EnableAutoUpdate capability not found in HKLM => give up (will retry later)");
                }
            }
            else
            {
                functionTrace.Log("At least one sync user session found => retrieve EnableAutoUpdate capability stored in HCKU (if any)");

                functionTrace.Log("Number of sync user session found: {0}", sessionManager.SyncUserSessionIds.Count);

                // Only the first session's entry is used, even when several sync users are logged
                // on.
                KeyValuePair<int, string> sessionIdSid = sessionManager.SyncUserSessionIdSids[0];
                int sessionId = sessionIdSid.Key;
                string userSid = sessionIdSid.Value;

                functionTrace.Log("Read EnableAutoUpdate capability stored in HKCU (if any) for sessionId: {0} userSid: {1}", sessionId, userSid);

                if (TryReadEnableAutoUpdateCapabilityFromHkcuRegistry(sessionId, out enableAutoUpdateCapability))
                {
                    functionTrace.Log("EnableAutoUpdate capability found in HKCU");
                    retrievedInAnyWay = true;
                    // A successful per-user read refreshes the HKLM copy, so a later call with no
                    // session, or with a logged-off user, gets this latest value.
                    WriteEnableAutoUpdateCapabilityToHklmRegistry(enableAutoUpdateCapability);
                }
                else
                {
                    functionTrace.Log("EnableAutoUpdate capability not found in HKCU => try HKLM");
                    // The HKLM fallback is read only and does not write anything back.
                    if (TryReadEnableAutoUpdateCapabilityFromHklmRegistry(out enableAutoUpdateCapability))
                    {
                        functionTrace.Log("EnableAutoUpdate capability found in HKLM");
                        retrievedInAnyWay = true;
                    }
                    else
                    {
                        functionTrace.Log("EnableAutoUpdate capability not found in HKLM => give up (will retry later)");
                    }
                }
            }

            functionTrace.Log("EnableAutoUpdate capability read from registry: {0} EnableAutoUpdate capability value: {1}", retrievedInAnyWay, enableAutoUpdateCapability);

            functionTrace.Exit();

            return retrievedInAnyWay;
        }

        protected void WriteEnableAutoUpdateCapabilityToHklmRegistry(bool enableAutoUpdateCapability)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Stored as DWORD 1 for true and 0 for false, which the HKLM reader below maps back.
            RegistryHelper.WriteDWordValue("EnableAutoUpdateCapability", enableAutoUpdateCapability ? 1 : 0);

            functionTrace.Exit();
        }

        protected bool TryReadEnableAutoUpdateCapabilityFromHklmRegistry(out bool enableAutoUpdateCapability)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Preset so the out value is defined, as false, when the registry value is missing.
            enableAutoUpdateCapability = false;

            // The existence check separates a missing value, which gives false, from a stored 0,
            // which gives true with a false flag.
            bool retrieveSucceeded = RegistryHelper.CheckDWordValueExist("EnableAutoUpdateCapability");

            if (retrieveSucceeded)
            {
                int dwordValue = RegistryHelper.ReadDWordValue("EnableAutoUpdateCapability");

                // Any nonzero DWORD counts as enabled, so a stored 2 reads as true.
                enableAutoUpdateCapability = dwordValue == 0 ? false : true;
            }
            else
            {
                functionTrace.Log("Registry value 'HKLM SOFTWARE\\Obrotro\\MeldaRix\\SyncUpdate\\EnableAutoUpdateCapability' does not exit => return false");
            }

            functionTrace.Log("Result (trying to retrieve from HKLM): {0} EnableAutoUpdate capability: {1}", retrieveSucceeded, enableAutoUpdateCapability);

            functionTrace.Exit();

            return retrieveSucceeded;
        }

        protected bool TryReadEnableAutoUpdateCapabilityFromHkcuRegistry(int sessionId, out bool enableAutoUpdateCapability)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool retrieveSucceeded = false;
            enableAutoUpdateCapability = false;

            try
            {
                // A null identity, such as for a session whose user has logged off, leads to the
                // else branch. The using disposes the identity when the read is finished.
                using (WindowsIdentity windowsIdentity = SessionManager.WindowsIdentityFromSessionId(sessionId))
                {
                    if (windowsIdentity != null)
                    {
                        // Disposing the impersonation context reverts to the service identity when
                        // the block is left, including when the settings read throws.
                        using (windowsIdentity.Impersonate())
                        {
                            try
                            {
                                // Read while impersonating so the setting is resolved under the
                                // session user's identity rather than the service's.
                                enableAutoUpdateCapability = Settings.SyncCapabilities.EnableAutoUpdateImpersonate;
                                retrieveSucceeded = true;
                            }
                            catch (KeyNotFoundException)
                            {
                                // This is expected in some cases and means only that its not possible to read the value from registry
                                functionTrace.Log("EnableAutoUpdate capability key not found");
                            }
                        }
                    }
                    else
                    {
                        functionTrace.Log("Unable to retrieve WindowsIdentity for sessionId: {0} (expected if user has logged off) => return false", sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller falls back to HKLM instead of
                // failing.
                functionTrace.Except(ex);
            }

            functionTrace.Log("Result (trying to retrieve from HKCU): {0} EnableAutoUpdate capability: {1}", retrieveSucceeded, enableAutoUpdateCapability);

            functionTrace.Exit();

            return retrieveSucceeded;
        }

        /// <summary>
        /// Same lookup order as the EnableAutoUpdate method: HKCU of the first sync session, copied
        /// to HKLM on success, otherwise HKLM alone. When nothing is found the result is false and
        /// the out value is an empty string.
        /// </summary>
        public bool RetrieveRefreshCanaryMaxVersionCapability(out string canaryMaxVersionCapability, SessionManager sessionManager = null)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool retrievedInAnyWay = false;

            if (sessionManager == null)
            {
                sessionManager = new SessionManager();
                sessionManager.RetrieveSyncUserSessionInfos();
            }

            if (sessionManager.SyncUserSessionIds.Count == 0)
            {
                functionTrace.Log("No sync user session found => try read (previously stored) CanaryMaxVersion capability from HKLM");
                if (TryReadCanaryMaxVersionCapabilityFromHklmRegistry(out canaryMaxVersionCapability))
                {
                    functionTrace.Log("CanaryMaxVersion capability found in HKLM");
                    retrievedInAnyWay = true;
                }
                else
                {
                    functionTrace.Log("CanaryMaxVersion capability not found in HKLM => give up (will retry later)");
                }
            }
            else
            {
                functionTrace.Log("At least one sync user session found => retrieve CanaryMaxVersion capability stored in HCKU (if any)");

                functionTrace.Log("Number of sync user session found: {0}", sessionManager.SyncUserSessionIds.Count);

                KeyValuePair<int, string> sessionIdSid = sessionManager.SyncUserSessionIdSids[0];
                int sessionId = sessionIdSid.Key;
                string userSid = sessionIdSid.Value;

                functionTrace.Log("Read CanaryMaxVersion capability stored in HKCU (if any) for sessionId: {0} userSid: {1}", sessionId, userSid);

                if (TryReadCanaryMaxVersionCapabilityFromHkcuRegistry(sessionId, out canaryMaxVersionCapability))
                {
                    functionTrace.Log("CanaryMaxVersion capability found in HKCU");
                    retrievedInAnyWay = true;
                    // Only reached when the HKCU read returned true, which requires a non-null
                    // string, so the null check in the writer does not throw here.
                    WriteCanaryMaxVersionCapabilityToHklmRegistry(canaryMaxVersionCapability);
                }
                else
                {
                    functionTrace.Log("CanaryMaxVersion capability not found in HKCU => try HKLM");
                    // Overwrites whatever the failed HKCU read left in the out value, including
                    // null.
                    if (TryReadCanaryMaxVersionCapabilityFromHklmRegistry(out canaryMaxVersionCapability))
                    {
                        functionTrace.Log("CanaryMaxVersion capability found in HKLM");
                        retrievedInAnyWay = true;
                    }
                    else
                    {
                        functionTrace.Log("CanaryMaxVersion capability not found in HKLM => give up (will retry later)");
                    }
                }
            }

            functionTrace.Log("CanaryMaxVersion capability read from registry: {0} CanaryMaxVersion capability value: '{1}'", retrievedInAnyWay, canaryMaxVersionCapability);

            functionTrace.Exit();

            return retrievedInAnyWay;
        }

        protected void WriteCanaryMaxVersionCapabilityToHklmRegistry(string canaryMaxVersionCapability)
        {
            // Checked before tracing starts, so a null argument throws without an Enter or Exit
            // trace entry.
            if (canaryMaxVersionCapability == null)
            {
                throw new ArgumentNullException(nameof(canaryMaxVersionCapability));
            }

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            RegistryHelper.WriteStringValue("CanaryMaxVersionCapability", canaryMaxVersionCapability);

            functionTrace.Exit();
        }

        protected bool TryReadCanaryMaxVersionCapabilityFromHklmRegistry(out string canaryMaxVersionCapability)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Defaults to an empty string rather than null when the value is absent.
            canaryMaxVersionCapability = string.Empty;

            // A stored empty string counts as found: the result is true and the out value is
            // empty.
            bool retrieveSucceeded = RegistryHelper.CheckStringValueExist("CanaryMaxVersionCapability");

            if (retrieveSucceeded)
            {
                canaryMaxVersionCapability = RegistryHelper.ReadStringValue("CanaryMaxVersionCapability");
            }
            else
            {
                functionTrace.Log("Registry value 'HKLM SOFTWARE\\Obrotro\\MeldaRix\\SyncUpdate\\CanaryMaxVersionCapability' does not exit => return empty string");
            }

            functionTrace.Log("Result (trying to retrieve from HKLM): {0} CanaryMaxVersion capability: '{1}'", retrieveSucceeded, canaryMaxVersionCapability);

            functionTrace.Exit();

            return retrieveSucceeded;
        }

        protected bool TryReadCanaryMaxVersionCapabilityFromHkcuRegistry(int sessionId, out string canaryMaxVersionCapability)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool retrieveSucceeded = false;
            // Stays empty when the identity is null or an exception is thrown before the read
            // completes.
            canaryMaxVersionCapability = string.Empty;

            try
            {
                using (WindowsIdentity windowsIdentity = SessionManager.WindowsIdentityFromSessionId(sessionId))
                {
                    if (windowsIdentity != null)
                    {
                        using (windowsIdentity.Impersonate())
                        {
                            canaryMaxVersionCapability = Settings.SyncCapabilities.CanaryMaxVersionImpersonate;
                            // A null setting means the value is absent and gives false. An empty
                            // string counts as success and would then be written to HKLM. Unlike
                            // the bool reader, no KeyNotFoundException is caught inside
                            // impersonation; such errors reach the outer catch instead.
                            retrieveSucceeded = canaryMaxVersionCapability != null;
                        }
                    }
                    else
                    {
                        functionTrace.Log("Unable to retrieve WindowsIdentity for sessionId: {0} (expected if user has logged off) => return false", sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed like the bool reader, leaving the result false so the
                // caller tries HKLM.
                functionTrace.Except(ex);
            }

            functionTrace.Log("Result (trying to retrieve from HKCU): {0} CanaryMaxVersion capability: '{1}'", retrieveSucceeded, canaryMaxVersionCapability);

            functionTrace.Exit();

            return retrieveSucceeded;
        }
    }
}

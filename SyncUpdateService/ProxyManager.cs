/*
 * Works out which proxy the NetSparkle update client should use and sets its Proxy and ProxyUser.
 * ConfigureProxyIfNeeded tries sources in a fixed order: the machine policy key, then the first
 * sync user's settings read while impersonating that user, and otherwise the last configuration
 * stored in the HKLM keeper key. Every read goes into one shared ProxyConfigUpdateService held by
 * the singleton. The IsProxyConfiguration properties describe whatever was read last, so each Read
 * or Retrieve call has to come before them. On a failed path the shared object is replaced with a
 * new one, which drops the values read so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Reflection;
using Microsoft.Win32;
using JalvaRa.Diagnostics;

namespace SyncUpdateService
{
    internal class ProxyManager
    {
        /// <summary>
        /// Guards only the creation of the singleton instance in Instance.
        /// </summary>
        protected static readonly object _lock = new object();

        public const string MeldaRixSyncUpdateProxyKeyName = "Proxy";
        /// <summary>
        /// Keeper key under HKLM. It holds the proxy settings from the last user lookup, so later
        /// runs with no sync user session can reuse them.
        /// </summary>
        public const string MeldaRixSyncUpdateProxyKey = @"SOFTWARE\Obrotro\MeldaRix\SyncUpdate\" + MeldaRixSyncUpdateProxyKeyName;
        /// <summary>
        /// Machine policy key. When it exists it is read before any user or keeper settings.
        /// </summary>
        public const string MeldaRixPoliciesSyncUpdateProxyKey = @"SOFTWARE\Policies\Obrotro\MeldaRix\EnterpriseSync\SyncUpdate\" + MeldaRixSyncUpdateProxyKeyName;

        /// <summary>
        /// Relative path read under HKEY_CURRENT_USER. It only reaches the sync user's hive while
        /// the thread impersonates that user.
        /// </summary>
        protected const string _cWindowsInternetSettings = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Volatile so that a thread in the unlocked first check of Instance sees a fully
        /// constructed object.
        /// </summary>
        protected static volatile ProxyManager _instance;

        /// <summary>
        /// The current proxy configuration shared by every method here. Read methods fill it and
        /// failure paths in ConfigureProxyIfNeeded replace it, so its contents depend on which
        /// method ran last.
        /// </summary>
        protected ProxyConfigUpdateService _proxyConfigUpdateService = new ProxyConfigUpdateService();
        #region Singleton code
        protected ProxyManager()
        {
        }

        public static ProxyManager Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists.
                // The inner check stops two threads that both passed the outer check from each
                // creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ProxyManager();
                    }
                }
                return _instance;
            }
        }
        #endregion
        public bool IsProxyConfigurationNeeded
        {
            get
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // True if any of the four proxy modes is set. Only when all four are false does
                // the caller clear the proxy and report success.
                bool isProxyConfigurationNeeded = _proxyConfigUpdateService.UseProxyServer || _proxyConfigUpdateService.UseIESettings ||
                                                   _proxyConfigUpdateService.UseAutoConfigurationScript || _proxyConfigUpdateService.AutoDetect;
                functionTrace.Log(FunctionTraceLevel.Verbose, "IsProxyConfigurationNeeded: {0}", isProxyConfigurationNeeded);
                functionTrace.Exit();
                return isProxyConfigurationNeeded;
            }
        }

        public bool IsProxyConfigurationImpersonationRequired
        {
            get
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Both UseIESettings and UseCurrentUser depend on the user's own settings, so a
                // configuration with either one can only be resolved while impersonating a sync
                // user.
                bool isProxyConfigurationImpersonationRequired = _proxyConfigUpdateService.UseIESettings || _proxyConfigUpdateService.UseCurrentUser;
                functionTrace.Log(FunctionTraceLevel.Verbose, "IsProxyConfigurationImpersonationRequired: {0}", isProxyConfigurationImpersonationRequired);
                functionTrace.Exit();
                return isProxyConfigurationImpersonationRequired;
            }
        }

        public void RetrieveProxyConfigurationForUser()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Both reads below need the impersonated user's context. Without it the method
                // only logs, and the shared configuration is left as it was.
                if (JalvaRa.Utils.Utils.IsCurrentThreadImpersonating())
                {
                    _proxyConfigUpdateService.LoadFromPolicy();
                    // Runs after LoadFromPolicy, so the UseIESettings value derived from the
                    // user's ProxyEnable replaces whatever the policy load put there.
                    bool useIESettings = IsProxyEnabledViaIESettings();
                    _proxyConfigUpdateService.UseIESettings =
                        SyncCommon.Settings.Settings.ProxyConfig.UseIESettings(useIESettings);
                }
                else
                {
                    functionTrace.Error("Current thread is not impersonating");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failed read leaves a partly updated
                // configuration rather than stopping the caller.
                functionTrace.Except(e);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Reads ProxyEnable from the impersonated user's Internet Settings. It returns false
        /// unless the thread impersonates and the value is a non-zero int.
        /// </summary>
        protected bool IsProxyEnabledViaIESettings()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool isProxyEnabledViaIESettings = false;
            try
            {
                if (JalvaRa.Utils.Utils.IsCurrentThreadImpersonating())
                {
                    object proxyEnableValue = JalvaRa.WindowsRegistry.RegistryHelper.GetHKCUObjectUserImpersonated(_cWindowsInternetSettings, "ProxyEnable");
                    // A DWORD registry value comes back as int. For example, 1 gives true and 0
                    // gives false. A value of any other type, or a missing one, falls through to
                    // the error logs and keeps the default of false.
                    if ((null != proxyEnableValue) && (proxyEnableValue is int))
                    {
                        if (0 != (int)proxyEnableValue)
                        {
                            isProxyEnabledViaIESettings = true;
                        }
                        else
                        {
                            isProxyEnabledViaIESettings = false;
                        }
                    }
                    else if (null != proxyEnableValue)
                    {
                        functionTrace.Error("Registry value 'HKCU " + _cWindowsInternetSettings + @"\ProxyEnable' type is not int => return false");
                    }
                    else
                    {
                        functionTrace.Error("Registry value 'HKCU " + _cWindowsInternetSettings + @"\ProxyEnable' does not exist => return false");
                    }
                }
                else
                {
                    functionTrace.Error("Current thread is not impersonating => return false");
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            functionTrace.Log("Proxy enabled for current user via IE settings is: {0}", isProxyEnabledViaIESettings);
            functionTrace.Exit();
            return isProxyEnabledViaIESettings;
        }

        /// <summary>
        /// Tells apart a keeper that was never written from one that holds settings.
        /// ConfigureProxyIfNeeded treats a missing keeper as "no proxy needed".
        /// </summary>
        public bool CheckProxyConfigurationUdpateServiceKeeperExist()
        {
            return ProxyRegistrySettings.CheckRegistrySubKeyExist(Registry.LocalMachine, MeldaRixSyncUpdateProxyKey);
        }

        public void WriteProxyConfigurationToUpdateServiceKeeper()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // CreateSubKey opens the key or creates it, so WriteToRegistry has a key to write
                // into. The handle is used only as a null check; the write goes through the path
                // again.
                using (RegistryKey rootKey = Registry.LocalMachine.CreateSubKey(MeldaRixSyncUpdateProxyKey))
                {
                    if (null != rootKey)
                    {
                        // Converts the shared configuration to registry form and writes it under
                        // the keeper key.
                        _proxyConfigUpdateService.ConvertToProxyRegistrySettings().WriteToRegistry(Registry.LocalMachine, MeldaRixSyncUpdateProxyKey);
                    }
                    else
                    {
                        functionTrace.Error("CreateSubKey failed (returned null) for HKLM subKeyPath: {0}", MeldaRixSyncUpdateProxyKey);
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            functionTrace.Exit();
        }

        public void ReadProxyConfigurationFromUpdateServiceKeeper()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The handle only confirms that the key exists. ReadFromRegistry opens the same
                // path on its own.
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateProxyKey))
                {
                    if (null != rootKey)
                    {
                        ProxyRegistrySettings proxyRegistrySettings = ProxyRegistrySettings.ReadFromRegistry(Registry.LocalMachine, MeldaRixSyncUpdateProxyKey);
                        if (null != proxyRegistrySettings)
                        {
                            // Loads the keeper values into the shared configuration, so the
                            // IsProxyConfiguration properties then describe the keeper.
                            _proxyConfigUpdateService.ConvertFromProxyRegistrySettings(proxyRegistrySettings);
                        }
                        else
                        {
                            functionTrace.Error("proxyRegistrySettings failed to read from registry (returned null)");
                        }
                    }
                    else
                    {
                        functionTrace.Error("OpenSubKey failed (returned null) for HKLM subKeyPath: {0}", MeldaRixSyncUpdateProxyKey);
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            functionTrace.Exit();
        }

        public bool CheckProxyConfigurationUdpateServiceLocalMachinePoliciesExist()
        {
            return ProxyRegistrySettings.CheckRegistrySubKeyExist(Registry.LocalMachine, MeldaRixPoliciesSyncUpdateProxyKey);
        }

        public void ReadProxyConfigurationFromUpdateServiceMachinePolicies()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // As with the keeper read, this handle is only an existence check before
                // ReadFromRegistry reads the policy path.
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(MeldaRixPoliciesSyncUpdateProxyKey))
                {
                    if (null != rootKey)
                    {
                        ProxyRegistrySettings proxyRegistrySettings = ProxyRegistrySettings.ReadFromRegistry(Registry.LocalMachine, MeldaRixPoliciesSyncUpdateProxyKey);
                        if (null != proxyRegistrySettings)
                        {
                            _proxyConfigUpdateService.ConvertFromProxyRegistrySettings(proxyRegistrySettings);
                        }
                        else
                        {
                            functionTrace.Error("proxyRegistrySettings failed to read from registry (returned null)");
                        }
                    }
                    else
                    {
                        functionTrace.Error("OpenSubKey failed (returned null) for HKLM subKeyPath: {0}", MeldaRixPoliciesSyncUpdateProxyKey);
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Sets netSparkleManager.Proxy and ProxyUser from the first source that applies, and
        /// returns whether an update can go ahead. It returns true when a proxy was set or none is
        /// needed. It returns false when the configuration needs impersonation and there is no
        /// session, when the user's identity can't be obtained or used, or when an exception is
        /// caught. A caller may pass a SessionManager whose sessions were already retrieved; with
        /// null, a new one is built and filled here.
        /// </summary>
        public bool ConfigureProxyIfNeeded(NetSparkleManager netSparkleManager, SessionManager sessionManager = null)
        {
            bool result = false;

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                if (CheckProxyConfigurationUdpateServiceLocalMachinePoliciesExist())
                {
                    // Local Machine policies proxy configuration takes precedence
                    functionTrace.Log("Proxy configuration for Update Service exists in Local Machine policies => retrieve proxy configuration");
                    ReadProxyConfigurationFromUpdateServiceMachinePolicies();
                    // The service can't impersonate on behalf of a machine policy. A policy that
                    // needs user context is therefore dropped, and the user and keeper sources are
                    // tried instead.
                    if (IsProxyConfigurationImpersonationRequired)
                    {
                        functionTrace.Error("Proxy configuration for Update Service in Local Machine policies requires impersonation which is not supported => ignore and try sync user proxy configuration (if any)");
                        functionTrace.Error("Additional information: Local Machine policies proxy configuration UseIESettings: {0} UseCurrentUser: {1}", _proxyConfigUpdateService.UseIESettings, _proxyConfigUpdateService.UseCurrentUser);
                        // Replacing the object stops the policy's UseIESettings and UseCurrentUser
                        // flags from leaking into the fallback paths below.
                        _proxyConfigUpdateService = new ProxyConfigUpdateService();
                    }
                    else
                    {
                        functionTrace.Log("Proxy configuration for Update Service in Local Machine policies is valid => use => return success");
                        netSparkleManager.Proxy = _proxyConfigUpdateService.GetProxyFromCurrentConfig();
                        // ProxyUser is null because this proxy does not depend on any user.
                        netSparkleManager.ProxyUser = null;
                        functionTrace.Log("Proxy config to be set in NetSparkle: {0}", _proxyConfigUpdateService.ToString());
                        result = true;
                        return result;
                    }
                }

                if (null == sessionManager)
                {
                    // Only a SessionManager created here is filled by this method. One passed in
                    // is used as given.
                    sessionManager = new SessionManager();
                    sessionManager.RetrieveSyncUserSessionInfos();
                }
                // With no sync user session, nobody can be impersonated, so the keeper written
                // during an earlier user lookup is the only remaining source.
                if (0 == sessionManager.SyncUserSessionIds.Count)
                {
                    // terminal server install (systemwide), non terminal server install, or no user logged, user switched, etc.
                    functionTrace.Log("No sync user session found => retrieved proxy configuration stored in keeper (if any)");
                    if (CheckProxyConfigurationUdpateServiceKeeperExist())
                    {
                        functionTrace.Log("Proxy configuration stored in keeper => check if proxy configuration is needed or not");
                        ReadProxyConfigurationFromUpdateServiceKeeper();
                        if (IsProxyConfigurationNeeded)
                        {
                            functionTrace.Log("Proxy configuration is needed => check if impersonation is needed or not");
                            // The keeper may hold an IE or current-user configuration from an
                            // earlier lookup. Without a session to impersonate, that configuration
                            // can't be resolved.
                            if (IsProxyConfigurationImpersonationRequired)
                            {
                                functionTrace.Log("Proxy configuration impersonation is needed => no sync user session found => cannot impersonate => return failure");
                                netSparkleManager.Proxy = null;
                                netSparkleManager.ProxyUser = null;
                                // Reset so the unusable keeper values don't stay in the shared
                                // configuration.
                                _proxyConfigUpdateService = new ProxyConfigUpdateService();
                                result = false;
                                return result;
                            }
                            else
                            {
                                functionTrace.Log("Proxy configuration impersonation is not needed => use proxy configuration stored in keeper => return success");
                                netSparkleManager.Proxy = _proxyConfigUpdateService.GetProxyFromCurrentConfig();
                                netSparkleManager.ProxyUser = null;
                                functionTrace.Log("Proxy config to be set in NetSparkle: {0}", _proxyConfigUpdateService.ToString());
                                result = true;
                                return result;
                            }
                        }
                        else
                        {
                            functionTrace.Log("Proxy configuration is not needed => return success");
                            netSparkleManager.Proxy = null;
                            netSparkleManager.ProxyUser = null;
                            result = true;
                            return result;
                        }
                    }
                    else
                    {
                        // A missing keeper means no user lookup has ever stored settings, so the
                        // updater is cleared to connect without a proxy.
                        functionTrace.Log("Proxy configuration never stored in keeper => assuming no proxy configuration is needed => return success");
                        netSparkleManager.Proxy = null;
                        netSparkleManager.ProxyUser = null;
                        result = true;
                        return result;
                    }
                }

                functionTrace.Log("At least one sync user session found => retrieve proxy configuration");
                functionTrace.Log("Number of sync user session found: {0}", sessionManager.SyncUserSessionIds.Count);
                // Only the first entry is used. With two sync users, for example, the settings
                // come from index 0 and the second user is ignored.
                KeyValuePair<int, string> sessionIdUserSidPair = sessionManager.SyncUserSessionIdSids[0];
                int sessionId = sessionIdUserSidPair.Key;
                string userSid = sessionIdUserSidPair.Value;
                functionTrace.Log("Lookup proxy configuration (if any) for sessionId: {0} userSid: {1}", sessionId, userSid);

                // The identity is disposed when this block ends, which is why ProxyUser below gets
                // a new identity rather than this one.
                using (WindowsIdentity windowsIdentity = SessionManager.WindowsIdentityFromSessionId(sessionId))
                {
                    if (null != windowsIdentity)
                    {
                        try
                        {
                            // Disposing the impersonation context reverts the thread, so only
                            // RetrieveProxyConfigurationForUser runs as the user. The keeper write
                            // that follows then runs in the service's own context.
                            using (windowsIdentity.Impersonate())
                            {
                                RetrieveProxyConfigurationForUser();
                            }

                            // Always written so that values no longer configured for the user are reset in the keeper
                            WriteProxyConfigurationToUpdateServiceKeeper();
                            // The keeper is written just before this check, so the stored values
                            // match what is used next, including the case where no proxy is
                            // needed.
                            if (IsProxyConfigurationNeeded)
                            {
                                functionTrace.Log("Proxy configuration is needed => check if impersonation is needed or not");
                                if (IsProxyConfigurationImpersonationRequired)
                                {
                                    functionTrace.Log("Proxy configuration impersonation is needed => sync user session found => return success");
                                    // The proxy is built again under the user's identity, because
                                    // this configuration depends on that user's settings.
                                    using (windowsIdentity.Impersonate())
                                    {
                                        netSparkleManager.Proxy = _proxyConfigUpdateService.GetProxyFromCurrentConfig();
                                    }
                                    // A new identity is fetched because windowsIdentity is
                                    // disposed at the end of the enclosing using. NetSparkle
                                    // receives this user to act as when it uses the proxy.
                                    netSparkleManager.ProxyUser = SessionManager.WindowsIdentityFromSessionId(sessionId);
                                    functionTrace.Log("Proxy config to be set in NetSparkle: {0}", _proxyConfigUpdateService.ToString());
                                    result = true;
                                    return result;
                                }
                                else
                                {
                                    functionTrace.Log("Proxy configuration impersonation is not needed => return success");
                                    netSparkleManager.Proxy = _proxyConfigUpdateService.GetProxyFromCurrentConfig();
                                    netSparkleManager.ProxyUser = null;
                                    functionTrace.Log("Proxy config to be set in NetSparkle: {0}", _proxyConfigUpdateService.ToString());
                                    result = true;
                                    return result;
                                }
                            }
                            else
                            {
                                functionTrace.Log("Proxy configuration is not needed => return success");
                                netSparkleManager.Proxy = null;
                                netSparkleManager.ProxyUser = null;
                                result = true;
                                return result;
                            }
                        }
                        catch (Exception e)
                        {
                            // Covers failures in impersonation, the user read, the keeper write
                            // and proxy creation. Each one clears the updater's proxy and resets
                            // the shared configuration before returning false.
                            functionTrace.Except(e);
                            functionTrace.Error("Failed to impersonate user for userSid: {0} sessionId: {1} => failed to lookup proxy configuration => return failure", windowsIdentity.User.ToString(), sessionId);
                            netSparkleManager.Proxy = null;
                            netSparkleManager.ProxyUser = null;
                            _proxyConfigUpdateService = new ProxyConfigUpdateService();
                            result = false;
                            return result;
                        }
                    }
                    else
                    {
                        // Without an identity, the user's settings can't be read. This path fails
                        // without falling back to the keeper.
                        functionTrace.Error("Failed to retrieve WindowsIdentity for sessionId: {0} => failed to lookup proxy configuration => return failure", sessionId);
                        netSparkleManager.Proxy = null;
                        netSparkleManager.ProxyUser = null;
                        _proxyConfigUpdateService = new ProxyConfigUpdateService();
                        result = false;
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                // Each branch inside the try returns by itself, so the trailing Exit and return
                // are reached only after this catch has logged an exception.
                functionTrace.Except(e);
            }
            functionTrace.Exit();
            return result;
        }
    }
}

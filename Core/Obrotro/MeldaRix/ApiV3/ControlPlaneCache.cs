using System;
using System.Collections.Generic;
using System.Diagnostics;

using JalvaRa.API;
using JalvaRa.Utils;

using Microsoft.Win32;

using Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// Cache the Control Plane in Memory (so future attempts to get the CP can avoid a rountrip to the server) and in the regsitry
    /// (so sync can continue to work even if there are temporary network problems (ie re-boot).
    /// </summary>
    public class ControlPlaneCache
    {
        private const string SUBKEY = @"SOFTWARE\Obrotro\MeldaRix\Sync";
        private const string CONTROL_PLANE_DOMAIN = "ControlPlaneDomain";
        private const string APPCP_VALUE_NAME = "AppCP";
        private const string APICP_VALUE_NAME = "ApiCP";

        /// <summary>
        /// Keyed by subdomain exactly as passed in, while the registry key uses the lowercased
        /// subdomain, so two casings share one registry entry but get separate memory entries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _sControlPlaneCache = null;
        private static string _sTopLevelDomainOverride = null;

        static ControlPlaneCache()
        {
            _sControlPlaneCache = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// This mechanism allows us to override the system behavior of using the Default Control Plane to
        /// override subdomain.meldarix.com with subdomain.meldarix.new.
        /// </summary>
        /// <param name="topLevelDomain"></param>
        public static void SetTopLevelDomainOverride(string topLevelDomain)
        {
            _sTopLevelDomainOverride = topLevelDomain;
        }

        /// <summary>
        /// Forces one server query on the first lookup in the process, so a stale registry value is
        /// refreshed at startup; this flag is read and written without a lock.
        /// </summary>
        private static bool _firstTimeRunning = true;

        /// <summary>
        /// Gets the MeldaRix API server to contact for a given sub domain.
        /// </summary>
        /// <param name="subdomain">The 1st portion of the domain (eg company = company.meldarix.com)</param>
        /// <param name="defaultTopLevelDomain">The default top level domain to use if the query fails.  Example meldarix.com</param>
        /// <returns></returns>
        public static string GetApiControlPlane(string subdomain, string defaultTopLevelDomain)
        {
            string tld = defaultTopLevelDomain;

            // A non-empty override replaces the caller's default top level domain for every
            // lookup, including the no-subdomain case.
            if (!string.IsNullOrEmpty(_sTopLevelDomainOverride))
            {
                tld = _sTopLevelDomainOverride;
            }

            // There is no subdomain, so just return the default control plane
            if (string.IsNullOrEmpty(subdomain))
            {
                return tld;
            }

            // This value is computed but the full subdomain, not this trimmed one, is used for the
            // lookup.
            var subDomainSansDot = subdomain.ToLower().Split('.')[0];

            string appCp;
            string apiCp;

            GetControlPlane(subdomain, tld, out appCp, out apiCp);

            return apiCp;
        }

        /// <summary>
        /// Gets the MeldaRix App server to contact for a given sub domain.
        /// </summary>
        /// <param name="subdomain">The 1st portion of the domain (eg company = company.meldarix.com)</param>
        /// <param name="defaultTopLevelDomain">The default top level domain to use if the query fails.  Example meldarix.com</param>
        /// <returns></returns>
        public static string GetAppControlPlane(string subdomain, string defaultTopLevelDomain)
        {
            string tld = defaultTopLevelDomain;

            if (!string.IsNullOrEmpty(_sTopLevelDomainOverride))
            {
                tld = _sTopLevelDomainOverride;
            }

            // There is no subdomain, so just return the default control plane
            if (string.IsNullOrEmpty(subdomain))
            {
                return tld;
            }

            var subDomainSansDot = subdomain.ToLower().Split('.')[0];

            string appCp;
            string apiCp;

            GetControlPlane(subdomain, tld, out appCp, out apiCp);

            return appCp;
        }

        /// <summary>
        /// Lookup order after the first call is memory, then registry (skipped on Mono), then
        /// server; a server failure falls back to the default domain for both values, and that
        /// fallback is not cached, so the server is asked again on the next lookup.
        /// </summary>
        private static void GetControlPlane(string subdomain, string defaultApiCP, out string appCp, out string apiCp)
        {
            if (_firstTimeRunning)
            {
                // On the first call the server answer overwrites both caches without reading them
                // first; if the server fails, the registry value is used before the default.
                if (!QueryControlPlaneFromServer(subdomain, defaultApiCP, out appCp, out apiCp))
                {
                    if (CommonUtils.IsMono || !ReadControlPlaneFromRegistry(subdomain, out appCp, out apiCp))
                    {
                        appCp = defaultApiCP;
                        apiCp = defaultApiCP;
                        return;
                    }
                }
                else if (!CommonUtils.IsMono)
                {
                    WriteControlPlaneToRegistry(subdomain, appCp, apiCp);
                }

                WriteControlPlaneToMemory(subdomain, appCp, apiCp);

                _firstTimeRunning = false;
                return;
            }

            var readMem = ReadControlPlaneFromMemory(subdomain, out appCp, out apiCp);

            if (!readMem)
            {
                var readReg = !CommonUtils.IsMono && ReadControlPlaneFromRegistry(subdomain, out appCp, out apiCp);

                if (!readReg)
                {
                    if (!QueryControlPlaneFromServer(subdomain, defaultApiCP, out appCp, out apiCp))
                    {
                        appCp = defaultApiCP;
                        apiCp = defaultApiCP;
                        return;
                    }

                    if (!CommonUtils.IsMono)
                    {
                        WriteControlPlaneToRegistry(subdomain, appCp, apiCp);
                    }
                }

                // Registry hits are promoted into memory so later lookups for this subdomain avoid
                // the registry.
                WriteControlPlaneToMemory(subdomain, appCp, apiCp);
            }
        }

        /// <summary>
        /// Returns true only when the service supplied both a non-empty api and a non-empty app
        /// value; a partial answer still fills the outputs that were returned, but the caller then
        /// replaces both with the default.
        /// </summary>
        private static bool QueryControlPlaneFromServer(string subdomain, string defaultApiCP, out string appCp, out string apiCp)
        {
            var appControlPlaneLoaded = false;
            var apiControlPlaneLoaded = false;

            appCp = string.Empty;
            apiCp = string.Empty;

            var api = new MeldaRixApi(MeldaRixApi.AnonymousSubdomain, defaultApiCP, ApiUsage.Other);

            var response = api.ExecuteCall(new GetSsoInfoCall { Subdomain = subdomain });
            if (!response.IsError)
            {
                if (!string.IsNullOrEmpty(response.Value.ApiControlPlane))
                {
                    apiCp = response.Value.ApiControlPlane;
                    apiControlPlaneLoaded = true;
                }
                else
                {
                    Trace.WriteLine("MeldaRix Sync failed to query for Api Control Plane.");
                }

                if (!string.IsNullOrEmpty(response.Value.AppControlPlane))
                {
                    appCp = response.Value.AppControlPlane;
                    appControlPlaneLoaded = true;
                }
                else
                {
                    Trace.WriteLine("MeldaRix Sync failed to query for App Control Plane.");
                }
            }

            return appControlPlaneLoaded && apiControlPlaneLoaded;
        }

        private static bool ReadControlPlaneFromRegistry(string subdomain, out string appCp, out string apiCp)
        {
            var readSuccess = false;
            RegistryKey reg = null;
            appCp = string.Empty;
            apiCp = string.Empty;

            try
            {
                // Each subdomain gets its own subkey under the current user's hive, for example
                // company under ControlPlaneDomain.
                string subKeyPath = string.Format("{0}\\{1}\\{2}", SUBKEY, CONTROL_PLANE_DOMAIN, subdomain.ToLower());
                reg = Registry.CurrentUser.OpenSubKey(subKeyPath);

                if (reg != null)
                {
                    var value = reg.GetValue(APPCP_VALUE_NAME);
                    // The app value is read first; a missing or non-string app value fails the
                    // read without looking at the api value.
                    if (value != null && value is string)
                    {
                        appCp = (string)value;

                        value = reg.GetValue(APICP_VALUE_NAME);
                        if (value != null && value is string)
                        {
                            apiCp = (string)value;
                            readSuccess = true;
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("MeldaRix Sync.  Failed to read cached API Control Plane settings for {0}", subdomain));
                        }
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("MeldaRix Sync.  Failed to read cached APP Control Plane settings for {0}", subdomain));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("MeldaRix Sync.  Failed to read cached Control Plane settings for {0}", subdomain));
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                if (reg != null)
                {
                    reg.Close();
                }
            }

            return readSuccess;
        }

        private static bool WriteControlPlaneToRegistry(string subdomain, string appCp, string apiCp)
        {
            var writeSuccess = false;
            RegistryKey reg = null;

            try
            {
                string subKeyPath = string.Format("{0}\\{1}\\{2}", SUBKEY, CONTROL_PLANE_DOMAIN, subdomain.ToLower());
                reg = Registry.CurrentUser.OpenSubKey(subKeyPath, true);

                // OpenSubKey returns null when the key does not exist yet, so it is created on
                // first write.
                if (reg == null)
                {
                    reg = Registry.CurrentUser.CreateSubKey(subKeyPath);
                }

                reg.SetValue(APPCP_VALUE_NAME, appCp, RegistryValueKind.String);
                reg.SetValue(APICP_VALUE_NAME, apiCp, RegistryValueKind.String);

                writeSuccess = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("MeldaRix Sync.  Failed to write Control Plane to the cache.");
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                if (reg != null)
                {
                    reg.Close();
                }
            }

            return writeSuccess;
        }

        private static bool ReadControlPlaneFromMemory(string subdomain, out string appCp, out string apiCp)
        {
            appCp = string.Empty;
            apiCp = string.Empty;

            lock (_sControlPlaneCache)
            {
                // A hit requires both entries; having only apiCp counts as a miss even though
                // apiCp has already been assigned.
                if (_sControlPlaneCache.ContainsKey(subdomain) && _sControlPlaneCache[subdomain].ContainsKey("apiCp"))
                {
                    apiCp = _sControlPlaneCache[subdomain]["apiCp"];

                    if (_sControlPlaneCache[subdomain].ContainsKey("appCp"))
                    {
                        appCp = _sControlPlaneCache[subdomain]["appCp"];
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool WriteControlPlaneToMemory(string subdomain, string appCp, string apiCp)
        {
            lock (_sControlPlaneCache)
            {
                // A fresh dictionary replaces any previous entry so readers never see one value
                // updated without the other.
                var dict = new Dictionary<string, string>();

                dict["appCp"] = appCp;
                dict["apiCp"] = apiCp;

                _sControlPlaneCache[subdomain] = dict;
            }

            return true;
        }
    }
}

using System.Collections.Generic;
using System.Net;
using SyncCommon.Settings;

namespace JalvaRa.Network
{
    /// <summary>
    /// How requests reach the cloud: through the system's (Internet Explorer's) proxy settings,
    /// through a given proxy server, or directly.
    /// </summary>
    public class ProxyConfiguration
    {
        public bool UseIESettings { get; set; } = true;
        public bool AutoDetect { get; set; }
        public bool UseAutoConfigurationScript { get; set; }
        public string AutoConfigurationScriptLocation { get; set; }
        public bool UseProxyServer { get; set; }
        public string ProxyServerAddress { get; set; }
        public bool BypassProxyOnLocalAddresses { get; set; }
        public bool UseCurrentUser { get; set; }
        public List<string> BypassProxyForAddresses { get; set; } = new List<string>();
        public NetworkCredential ProxyCredentials { get; set; }

        /// <summary>
        /// Takes the stored choices: the system's proxy settings or a proxy server of the user's.
        /// </summary>
        public void LoadFromPolicy()
        {
            UseIESettings = Settings.ProxyConfig.UseIESettings(UseIESettings);
            UseProxyServer = Settings.ProxyConfig.UseProxyServer;
            ProxyServerAddress = Settings.ProxyConfig.ProxyServerAddress;
            BypassProxyOnLocalAddresses = Settings.ProxyConfig.BypassProxyOnLocalAddresses;
            UseCurrentUser = Settings.ProxyConfig.UseCurrentUser;
        }

        /// <summary>
        /// Stores the choices that LoadFromPolicy takes.
        /// </summary>
        public void Save()
        {
            Settings.ProxyConfig.SetUseIESettings(UseIESettings);
            Settings.ProxyConfig.UseProxyServer = UseProxyServer;
            Settings.ProxyConfig.ProxyServerAddress = ProxyServerAddress;
            Settings.ProxyConfig.BypassProxyOnLocalAddresses = BypassProxyOnLocalAddresses;
            Settings.ProxyConfig.UseCurrentUser = UseCurrentUser;
        }

        /// <summary>
        /// The proxy of the configuration as it stands, or null to connect directly.
        /// </summary>
        public IWebProxy GetProxyFromCurrentConfig()
        {
            if (UseProxyServer && !string.IsNullOrEmpty(ProxyServerAddress))
            {
                return new WebProxy(ProxyServerAddress, BypassProxyOnLocalAddresses, BypassProxyForAddresses.ToArray())
                {
                    UseDefaultCredentials = UseCurrentUser,
                    Credentials = UseCurrentUser ? CredentialCache.DefaultCredentials : ProxyCredentials
                };
            }

            if (UseIESettings || AutoDetect || UseAutoConfigurationScript)
            {
                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                return proxy;
            }

            return null;
        }

        public IWebProxy GetProxy()
        {
            LoadFromPolicy();
            return GetProxyFromCurrentConfig();
        }
    }
}

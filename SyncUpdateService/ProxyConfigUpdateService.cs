/*
 * Converts between this ProxyConfiguration subclass and ProxyRegistrySettings by copying the same
 * ten members in each direction. It also renders the settings as a one-line string for logging.
 */
using System;
using System.Text;
using JalvaRa.Network;

namespace SyncUpdateService
{
    internal class ProxyConfigUpdateService : ProxyConfiguration
    {
        public ProxyConfigUpdateService()
        {
        }

        public void ConvertFromProxyRegistrySettings(ProxyRegistrySettings proxyRegistrySettings)
        {
            // The null check runs before any assignment, so a rejected call leaves every member
            // unchanged.
            if (proxyRegistrySettings == null)
            {
                throw new ArgumentNullException(@"proxyRegistrySettings");
            }

            UseIESettings = proxyRegistrySettings.UseIESettings;
            AutoDetect = proxyRegistrySettings.AutoDetect;
            UseAutoConfigurationScript = proxyRegistrySettings.UseAutoConfigurationScript;
            AutoConfigurationScriptLocation = proxyRegistrySettings.AutoConfigurationScriptLocation;
            UseProxyServer = proxyRegistrySettings.UseProxyServer;
            ProxyServerAddress = proxyRegistrySettings.ProxyServerAddress;
            BypassProxyOnLocalAddresses = proxyRegistrySettings.BypassProxyOnLocalAddresses;
            UseCurrentUser = proxyRegistrySettings.UseCurrentUser;
            BypassProxyForAddresses = proxyRegistrySettings.BypassProxyForAddresses;
            ProxyCredentials = proxyRegistrySettings.ProxyCredentials;
        }

        public ProxyRegistrySettings ConvertToProxyRegistrySettings()
        {
            // The conversion starts from the defaults produced by CreateDefault, then overwrites
            // the ten members copied here.
            ProxyRegistrySettings proxyRegistrySettings = ProxyRegistrySettings.CreateDefault();

            proxyRegistrySettings.UseIESettings = UseIESettings;
            proxyRegistrySettings.AutoDetect = AutoDetect;
            proxyRegistrySettings.UseAutoConfigurationScript = UseAutoConfigurationScript;
            proxyRegistrySettings.AutoConfigurationScriptLocation = AutoConfigurationScriptLocation;
            proxyRegistrySettings.UseProxyServer = UseProxyServer;
            proxyRegistrySettings.ProxyServerAddress = ProxyServerAddress;
            proxyRegistrySettings.BypassProxyOnLocalAddresses = BypassProxyOnLocalAddresses;
            proxyRegistrySettings.UseCurrentUser = UseCurrentUser;
            proxyRegistrySettings.BypassProxyForAddresses = BypassProxyForAddresses;
            proxyRegistrySettings.ProxyCredentials = ProxyCredentials;

            return proxyRegistrySettings;
        }

        public override string ToString()
        {
            // 1024 is only the initial capacity; the builder grows if the text is longer.
            StringBuilder strBuilder = new StringBuilder(1024); 

            strBuilder.Append("ProxyConfigUpdateService: [");
            strBuilder.AppendFormat("UseIESettings: '{0}' ", UseIESettings);
            strBuilder.AppendFormat("AutoDetect: '{0}' ", AutoDetect);
            strBuilder.AppendFormat("UseAutoConfigurationScript: '{0}' ", UseAutoConfigurationScript);
            strBuilder.AppendFormat("AutoConfigurationScriptLocation: '{0}' ", AutoConfigurationScriptLocation != null ? AutoConfigurationScriptLocation : "null");
            strBuilder.AppendFormat("UseProxyServer: '{0}' ", UseProxyServer);
            strBuilder.AppendFormat("ProxyServerAddress: '{0}' ", ProxyServerAddress != null ? ProxyServerAddress : "null");
            strBuilder.AppendFormat("BypassProxyOnLocalAddresses: '{0}' ", BypassProxyOnLocalAddresses);
            strBuilder.AppendFormat("UseCurrentUser: '{0}' ", UseCurrentUser);
            // Only the number of bypass entries is written. A null list is shown as 0.
            strBuilder.AppendFormat("BypassProxyForAddresses.Count: '{0}' ", BypassProxyForAddresses != null ? BypassProxyForAddresses.Count : 0);
            // Only the user name and domain of the credentials are written, with "null" shown when
            // the credentials or the field are missing.
            strBuilder.AppendFormat("ProxyCredentials.User: '{0}' ", ProxyCredentials != null ? ProxyCredentials.UserName != null ? ProxyCredentials.UserName : "null" : "null");
            strBuilder.AppendFormat("ProxyCredentials.Domain: '{0}']", ProxyCredentials != null ? ProxyCredentials.Domain != null ? ProxyCredentials.Domain : "null" : "null");
            
            return strBuilder.ToString();
        }
    }
}

namespace SyncUpdateService
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;

    using global::JalvaRa.Diagnostics;


    using Microsoft.Win32;
    using System.Reflection;

    /// <summary>
    /// Self Update proxy settings, read from the registry.
    /// </summary>
    /// <remarks>
    /// Proxy configuration registry values need to match the proxy settings provided by the shared
    /// update library. This will effectively enable the self update to inherit the desktop client's
    /// proxy configuration.
    ///
    /// Note that it is required that the sync uploader creates the 'Service\Proxy' sub-key if it
    /// doesn't exist. The sync uploader also writes the proxy settings acquired from ACS to the
    /// registry and the self update process reads proxy settings from the same registry every
    /// time a self update check is made.
    ///
    /// If proxy configuration sub-key doesn't exist in the registry, then the self update
    /// will use default system proxy (will not create ivar to bypass system proxy)
    /// </remarks>
    internal class ProxyRegistrySettings
    {
        #region Protected Constants

        // ****** NOTE *********
        // The following registry name constants need to match the ones used by the shared update library's ProxyRegistrySettings class.
        //
        // The registry subkey is written by the sync uploader inside the 'Service' sub-key
        // The self update requires that the subkey already exists

        protected const string _cUseIESettings = "UseIESettings";
        /// <summary>
        /// These names are the registry value names on disk. Renaming one makes the reader miss
        /// values that are already stored, so each setting falls back to false or empty.
        /// </summary>
        protected const string _cAutoDetectProxy = "AutoDetectProxy";
        protected const string _cUseAutoConfigurationScript = "UseAutoConfigurationScript";
        protected const string _cProxyConfigurationScriptUrl = "ProxyConfigurationScriptUrl";
        protected const string _cUseProxyServer = "UseProxyServer";
        protected const string _cProxyServerUrl = "ProxyServerUrl";
        protected const string _cLocalAddressBypass = "LocalAddressBypass";
        protected const string _cProxyBypassList = "ProxyBypassList";
        protected const string _cUseCurrentLoggedInUser = "UseCurrentLoggedInUser";
        protected const string _cProxyUserName = "ProxyUser";
        protected const string _cProxyPassword = "ProxyPwd";
        /// <summary>
        /// The same entropy bytes are passed to ProtectedData.Protect and Unprotect. If this value
        /// changes, credentials already in the registry can no longer be unprotected; the
        /// constructor catches that exception, and ProxyCredentials stays an empty
        /// NetworkCredential.
        /// </summary>
        protected const string _entropy = "ENTROPY_PLACEHOLDER";

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the registry values for the Proxy settings and returns an object containing those values
        /// </summary>
        /// <param name="registryBaseKey">e.g. Registry.LocalMachine</param>
        /// <param name="proxySubKeyPath"></param>
        /// <returns></returns>
        public static ProxyRegistrySettings ReadFromRegistry(RegistryKey registryBaseKey, string proxySubKeyPath)
        {
            // Returns null when the key is missing or when opening it throws. Only null arguments
            // raise an exception. Exceptions while reading the values are caught inside the
            // constructor, so a partly read object can still be returned.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (registryBaseKey == null)
            {
                ft.Exit();
                throw new ArgumentNullException("registryBaseKey");
            }

            if (proxySubKeyPath == null)
            {
                ft.Exit();
                throw new ArgumentNullException("proxySubKeyPath");
            }

            ft.Log("RegistryBaseKey: {0} proxySubKeyPath: {1}", registryBaseKey, proxySubKeyPath);

            ProxyRegistrySettings proxySettings = null;

            try
            {
                // OpenSubKey opens the key read-only and returns null when the key is missing. In
                // that case no object is built, and the method returns null.
                using (RegistryKey proxyKey = registryBaseKey.OpenSubKey(proxySubKeyPath))
                {
                    if (proxyKey != null)
                    {
                        proxySettings = new ProxyRegistrySettings(proxyKey);
                    }
                    else
                    {
                        ft.Error("OpenSubKey: failed (returned null) registryBaseKey: {0} proxySubKeyPath: {1}", registryBaseKey.ToString(), proxySubKeyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();

            return proxySettings;
        }

        /// <summary>
        /// Writes this object's property values to the Registry
        /// </summary>
        /// <param name="registryBaseKey">e.g. Registry.LocalMachine</param>
        /// <param name="proxySubKeyPath"></param>
        public void WriteToRegistry(RegistryKey registryBaseKey, string proxySubKeyPath)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (registryBaseKey == null)
            {
                ft.Exit();
                throw new ArgumentNullException("registryBaseKey");
            }

            if (proxySubKeyPath == null)
            {
                ft.Exit();
                throw new ArgumentNullException("proxySubKeyPath");
            }

            ft.Log("RegistryBaseKey: {0} proxySubKeyPath: {1}", registryBaseKey, proxySubKeyPath);

            try
            {
                // CreateSubKey opens the key for writing and creates it if it is missing.
                // OpenSubKey opens read-only, so it cannot be used here.
                using (RegistryKey proxyKey = registryBaseKey.CreateSubKey(proxySubKeyPath))
                {
                    if (proxyKey != null)
                    {

                        // write all the settings from this object to the registry
                        WriteUseIESetting(proxyKey, UseIESettings);
                        // Each value write catches its own exception. A failed write is logged and
                        // the remaining values are still written.
                        WriteAutoDetectProxy(proxyKey, AutoDetect);
                        WriteUseAutoConfigurationScript(proxyKey, UseAutoConfigurationScript);
                        WriteProxyConfigurationScriptUrl(proxyKey, AutoConfigurationScriptLocation);
                        WriteUseProxyServer(proxyKey, UseProxyServer);
                        WriteProxyServerUrl(proxyKey, ProxyServerAddress);
                        WriteLocalAddressBypass(proxyKey, BypassProxyOnLocalAddresses);
                        WriteUseCurrentLoggedInUser(proxyKey, UseCurrentUser);

                        // The property setter never stores null, so this list is normally present.
                        // An empty list writes an empty MultiString, which replaces any bypass
                        // entries stored earlier.
                        if (this.BypassProxyForAddresses != null)
                        {
                            WriteProxyBypassList(proxyKey, this.BypassProxyForAddresses.ToArray());
                        }

                        // When there is no user name, ProxyUser and ProxyPwd are not written at
                        // all. Any values already stored in the key stay as they were.
                        if ((this.ProxyCredentials != null) && !string.IsNullOrEmpty(this.ProxyCredentials.UserName))
                        {
                            string proxyUserName;
                            if (!string.IsNullOrEmpty(this.ProxyCredentials.Domain))
                            {
                                proxyUserName = this.ProxyCredentials.Domain + "\\" + this.ProxyCredentials.UserName;
                            }
                            else
                            {
                                proxyUserName = this.ProxyCredentials.UserName;
                            }

                            // The user name is stored as "Domain\UserName" when a domain is set,
                            // so domain "DOM" and user "jdoe" become "DOM\jdoe". The constructor
                            // splits on the backslash to get both parts back. CurrentUser scope
                            // means only the same Windows user who wrote the blob can unprotect
                            // it.
                            byte[] proxyUserNameEncryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(proxyUserName), Encoding.UTF8.GetBytes(_entropy), DataProtectionScope.CurrentUser);
                            byte[] proxyPasswordEncryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(this.ProxyCredentials.Password), Encoding.UTF8.GetBytes(_entropy), DataProtectionScope.CurrentUser);
                            // The protected bytes are Base64-encoded because they are stored as
                            // REG_SZ values. The constructor reverses this with
                            // Convert.FromBase64String before calling Unprotect.
                            string proxyUserNameEncrypted = Convert.ToBase64String(proxyUserNameEncryptedBytes);
                            string proxyPasswordEncrypted = Convert.ToBase64String(proxyPasswordEncryptedBytes);

                            WriteProxyUserName(proxyKey, proxyUserNameEncrypted);
                            WriteProxyPassword(proxyKey, proxyPasswordEncrypted);
                        }

                    }
                    else
                    {
                        ft.Error("OpenSubKey: failed (returned null) registryBaseKey: {0} proxySubKeyPath: {1}", registryBaseKey.ToString(), proxySubKeyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();

        }

        /// <summary>
        /// Creates a default ProxyRegistrySettings object, not read from any registry
        /// </summary>
        /// <returns></returns>
        public static ProxyRegistrySettings CreateDefault()
        {
            // Every flag is false and every string and list is empty. No registry access happens.
            return new ProxyRegistrySettings();
        }

        /// <summary>
        /// Checks if given registry sub key exist
        /// </summary>
        /// <param name="registryBaseKey">The registry base key e.g. Registry.LocalMashine</param>
        /// <param name="subKeyPath">The registry sub key path relative to the registry base key as the starting point</param>
        /// <returns></returns>
        public static bool CheckRegistrySubKeyExist(RegistryKey registryBaseKey, string subKeyPath)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (registryBaseKey == null)
            {
                ft.Exit();
                throw new ArgumentNullException("registryBaseKey");
            }

            if (subKeyPath == null)
            {
                ft.Exit();
                throw new ArgumentNullException("subKeyPath");
            }

            bool exist = false;

            try
            {
                // A missing key and an exception while opening both give false. The exception is
                // logged but not rethrown.
                using (RegistryKey regKey = registryBaseKey.OpenSubKey(subKeyPath))
                {
                    if (regKey != null)
                    {
                        exist = true;
                    }
                    else
                    {
                        exist = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("RegistryBaseKey: {0} subKeyPath: {1} exist: {2}", registryBaseKey, subKeyPath, exist);

            ft.Exit();

            return exist;
        }

        /// <summary>
        /// Checks if given registry sub key and value exist
        /// Note: 'return true' only checks for existance, not for validation of the value.
        /// </summary>
        /// <param name="registryBaseKey">The registry base key e.g. Registry.LocalMashine</param>
        /// <param name="subKeyPath">The registry sub key path relative to the registry base key as the starting point</param>
        /// <param name="valueName">Name of the registry value to check for it's existance</param>
        /// <returns></returns>
        public static bool CheckRegistryValueExist(RegistryKey registryBaseKey, string subKeyPath, string valueName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (registryBaseKey == null)
            {
                ft.Exit();
                throw new ArgumentNullException("registryBaseKey");
            }

            if (subKeyPath == null)
            {
                ft.Exit();
                throw new ArgumentNullException("subKeyPath");
            }

            bool exist = false;

            try
            {
                using (RegistryKey regKey = registryBaseKey.OpenSubKey(subKeyPath))
                {
                    if (regKey != null)
                    {
                        // GetValue returns null when the value is missing, so only presence is
                        // tested here and the value's kind is not checked.
                        if (regKey.GetValue(valueName) != null)
                        {
                            exist = true;
                        }
                        else
                        {
                            exist = false;
                        }
                    }
                    else
                    {
                        // When the key itself cannot be opened, the result stays false, the same
                        // as a missing value.
                        ft.Error("Failed to open registry key: {0}\\{1}", registryBaseKey, subKeyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("RegistryBaseKey: {0} subKeyPath: {1} valueName: {2} exist: {3}", registryBaseKey, subKeyPath, valueName, exist);

            ft.Exit();

            return exist;
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets if IE proxy settings need to be used.
        /// </summary>
        public bool UseIESettings
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets if proxy auto detect is enabled. Only used if UseIESettings is enabled.
        /// </summary>
        public bool AutoDetect
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets if Auto Configuration script URL is used for proxy configuration. 
        /// Only used if UseIESettings is enabled.
        /// </summary>
        public bool UseAutoConfigurationScript
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets PAC file URL (Proxy Automatic Configuration) scripts. 
        /// Only used if UseIESettings is enabled.
        /// </summary>
        public string AutoConfigurationScriptLocation
        {
            get
            {
                return this._autoConfigurationScriptLocation;
            }
            set
            {
                this._autoConfigurationScriptLocation = value;
                // A null is stored as string.Empty, so readers and the writer never see a null
                // here.
                if (this._autoConfigurationScriptLocation == null)
                {
                    this._autoConfigurationScriptLocation = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets if settings need to use specified proxy server.
        /// </summary>
        public bool UseProxyServer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the proxy server 
        /// </summary>
        /// <see cref="System.Net.WebProxy">WebProxy</see>
        public string ProxyServerAddress
        {
            get
            {
                return this._proxyServerAddress;
            }
            set
            {
                this._proxyServerAddress = value;
                // A null is coerced to string.Empty, so WriteProxyStringValue always gets a
                // non-null string.
                if (this._proxyServerAddress == null)
                {
                    this._proxyServerAddress = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets if the local addresses will bypass proxy
        /// </summary>
        /// <see cref="System.Net.WebProxy">WebProxy</see>
        public bool BypassProxyOnLocalAddresses
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or gets list of addresses that will bypass proxy
        /// </summary>
        /// <see cref="System.Net.WebProxy">WebProxy</see>
        public List<string> BypassProxyForAddresses
        {
            get
            {
                return this._bypassProxyForAddresses;
            }
            set
            {
                this._bypassProxyForAddresses = value;
                // A null is replaced with an empty list, so callers can enumerate the list without
                // a null check.
                if (this._bypassProxyForAddresses == null)
                {
                    this._bypassProxyForAddresses = new List<string>();
                }
            }
        }

        /// <summary>
        /// Gets or sets if current user needs to be used ot he proxy server.
        /// </summary>
        /// <see cref="System.Net.WebProxy">WebProxy</see>
        public bool UseCurrentUser
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets which user needs to be used to connect to the proxy server.
        /// </summary>
        /// <see cref="System.Net.WebProxy">WebProxy</see>
        public NetworkCredential ProxyCredentials
        {
            get
            {
                return this._proxyCredentials;
            }
            set
            {
                this._proxyCredentials = value;
                // A null is replaced with an empty NetworkCredential, so the UserName checks in
                // WriteToRegistry and ToString do not need a null test on the credential.
                if (this._proxyCredentials == null)
                {
                    this._proxyCredentials = new NetworkCredential();
                }
            }
        }

        /// <summary>
        /// The password is left out of this text. Only the user, domain and counts are shown,
        /// because the string is meant for logs.
        /// </summary>
        public override string ToString()
        {
            // Add the individual settings to the info string.
            StringBuilder infoBuilder = new StringBuilder(1024);
            infoBuilder.Append("ProxyRegistrySettings: [");

            infoBuilder.AppendFormat("UseIESettings: '{0}' ", this.UseIESettings);
            infoBuilder.AppendFormat("AutoDetect: '{0}' ", this.AutoDetect);
            infoBuilder.AppendFormat("UseAutoConfigurationScript: '{0}' ", this.UseAutoConfigurationScript);
            infoBuilder.AppendFormat("AutoConfigurationScriptLocation: '{0}' ", this.AutoConfigurationScriptLocation != null ? this.AutoConfigurationScriptLocation : "null");
            infoBuilder.AppendFormat("UseProxyServer: '{0}' ", this.UseProxyServer);
            infoBuilder.AppendFormat("ProxyServerAddress: '{0}' ", this.ProxyServerAddress != null ? this.ProxyServerAddress : "null");
            infoBuilder.AppendFormat("BypassProxyOnLocalAddresses: '{0}' ", this.BypassProxyOnLocalAddresses);
            infoBuilder.AppendFormat("UseCurrentUser: '{0}' ", this.UseCurrentUser);
            // Only the number of bypass entries is logged, not the addresses themselves.
            infoBuilder.AppendFormat("BypassProxyForAddresses.Count: '{0}' ", this.BypassProxyForAddresses != null ? this.BypassProxyForAddresses.Count : 0);
            infoBuilder.AppendFormat("ProxyCredentials.User: '{0}' ", this.ProxyCredentials != null ? ((this.ProxyCredentials.UserName != null) ? this.ProxyCredentials.UserName : "null") : "null");
            infoBuilder.AppendFormat("ProxyCredentials.Domain: '{0}']", this.ProxyCredentials != null ? ((this.ProxyCredentials.Domain != null) ? this.ProxyCredentials.Domain : "null") : "null");

            return infoBuilder.ToString();
        }


        #endregion

        #region Protected Fields

        protected string _autoConfigurationScriptLocation = string.Empty;
        protected string _proxyServerAddress = string.Empty;
        protected List<string> _bypassProxyForAddresses = new List<string>();
        protected NetworkCredential _proxyCredentials = new NetworkCredential();

        #endregion

        #region Constructors

        /// <summary>
        /// Field initializers already set all strings, the list and the credential to empty values.
        /// </summary>
        protected ProxyRegistrySettings()
        {

        }

        /// <summary>
        /// Builds the object from an open proxy key. It reads each value in turn and then
        /// unprotects the stored credentials.
        /// </summary>
        protected ProxyRegistrySettings(RegistryKey proxyKey)
            : this()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (proxyKey == null)
            {
                ft.Exit();
                throw new ArgumentNullException("proxyKey");
            }

            // An exception stops reading at that point. Properties not yet read keep their
            // defaults of false or empty, and the constructor returns normally instead of
            // throwing.
            try
            {
                // read from the given registry key and re-populate this object's properties
                // expect setter exceptions

                this.UseIESettings = this.ReadUseIESettings(proxyKey);
                this.AutoDetect = this.ReadAutoDetectProxy(proxyKey);
                this.UseAutoConfigurationScript = this.ReadUseAutoConfigurationScript(proxyKey);
                this.AutoConfigurationScriptLocation = this.ReadProxyConfigurationScriptUrl(proxyKey);
                this.UseProxyServer = this.ReadUseProxyServer(proxyKey);
                this.ProxyServerAddress = this.ReadProxyServerUrl(proxyKey);
                this.BypassProxyOnLocalAddresses = this.ReadLocalAddressBypass(proxyKey);
                // The array from the reader is copied into a new list. An absent or wrongly typed
                // value gives an empty list.
                this.BypassProxyForAddresses = new List<string>(this.ReadProxyBypassList(proxyKey));
                this.UseCurrentUser = this.ReadUseCurrentLoggedInUser(proxyKey);

                // Credentials are reset before decryption starts. If Base64 decoding or Unprotect
                // fails, the object keeps an empty credential rather than a partial one.
                this.ProxyCredentials = new NetworkCredential();

                // The setters already turn null into empty, so these checks only repeat that rule.
                if (string.IsNullOrEmpty(this.ProxyServerAddress))
                {
                    this.ProxyServerAddress = string.Empty;
                }

                if (string.IsNullOrEmpty(this.AutoConfigurationScriptLocation))
                {
                    this.AutoConfigurationScriptLocation = string.Empty;
                }

                if (this.BypassProxyForAddresses == null)
                {
                    this.BypassProxyForAddresses = new List<string>();
                }

                string proxyUserNameEncrypted = this.ReadProxyUserName(proxyKey);
                string proxyPasswordEncrypted = this.ReadProxyPassword(proxyKey);

                string proxyUserName = string.Empty;
                // An empty or missing ProxyUser value skips Unprotect, because
                // Convert.FromBase64String and Unprotect would both fail on empty input.
                if (!string.IsNullOrEmpty(proxyUserNameEncrypted))
                {
                    byte[] proxyUserNameDecryptedBytes = ProtectedData.Unprotect(
                        Convert.FromBase64String(proxyUserNameEncrypted),
                        Encoding.UTF8.GetBytes(_entropy),
                        DataProtectionScope.CurrentUser);

                    // Bytes are decoded as UTF-8 because that is the encoding used to protect
                    // them.
                    proxyUserName = Encoding.UTF8.GetString(proxyUserNameDecryptedBytes);
                }

                string proxyPassword = string.Empty;
                if (!string.IsNullOrEmpty(proxyPasswordEncrypted))
                {
                    byte[] proxyPasswordBytes = ProtectedData.Unprotect(
                        Convert.FromBase64String(proxyPasswordEncrypted),
                        Encoding.UTF8.GetBytes(_entropy),
                        DataProtectionScope.CurrentUser);

                    proxyPassword = Encoding.UTF8.GetString(proxyPasswordBytes);
                }

                // A password with no user name is never applied, because credentials are only
                // built when a user name was recovered.
                if (!string.IsNullOrEmpty(proxyUserName))
                {
                    // The name is split on every backslash, and only the first two parts are used.
                    // For "DOM\jdoe", the domain is "DOM" and the user is "jdoe". For "A\B\C", the
                    // domain is "A", the user is "B", and "C" is dropped. A name with no backslash
                    // becomes a user with no domain.
                    string[] proxyUserNameParts = proxyUserName.Split('\\');
                    if (proxyUserNameParts.Length > 1)
                    {
                        this.ProxyCredentials = new NetworkCredential(proxyUserNameParts[1], proxyPassword, proxyUserNameParts[0]);
                    }
                    else
                    {
                        this.ProxyCredentials = new NetworkCredential(proxyUserName, proxyPassword);
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        #endregion



        #region Registry Read & Write Protected Methods

        /// <summary>
        /// Read 'UseIESettings' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if IE proxy settings should be used</returns>
        protected bool ReadUseIESettings(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cUseIESettings);
            // Any nonzero DWORD counts as true. A missing value, or a value of another kind, reads
            // as false.
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'true' if IE proxy settings need to be used</param>
        protected void WriteUseIESetting(RegistryKey proxyKey, bool value)
        {
            // The flag is stored as DWORD 1 or 0. The reader treats any nonzero value as true.
            this.WriteProxyDWordValue(proxyKey, _cUseIESettings, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'AutoDetectProxy' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if proxy auto detect is enabled. Only used if UseIESettings is enabled.</returns>
        protected bool ReadAutoDetectProxy(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cAutoDetectProxy);
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'true' if proxt autodetect is enabled. Only used if UseIESettings is enabled.</param>
        protected void WriteAutoDetectProxy(RegistryKey proxyKey, bool value)
        {
            this.WriteProxyDWordValue(proxyKey, _cAutoDetectProxy, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'UseAutoConfigurationScript' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if Auto Configuration script URL is used for proxy configuration. Only used if UseIESettings is enabled.</returns>
        protected bool ReadUseAutoConfigurationScript(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cUseAutoConfigurationScript);
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'True' if Auto Configuration script URL is used for proxy configuration. Only used if UseIESettings is enabled.</param>
        protected void WriteUseAutoConfigurationScript(RegistryKey proxyKey, bool value)
        {
            this.WriteProxyDWordValue(proxyKey, _cUseAutoConfigurationScript, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'ProxyConfigurationScriptUrl' registry string value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>PAC file URL (Proxy Automatic Configuration) scripts. Only used if UseIESettings is enabled.</returns>
        protected string ReadProxyConfigurationScriptUrl(RegistryKey proxyKey)
        {
            // A missing value becomes an empty string here, so the property never holds null.
            string value = this.ReadProxyStringValue(proxyKey, _cProxyConfigurationScriptUrl);
            if (value != null)
            {
                return value;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Write 'AutoConfigurationScriptLocation' value as a string registry value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">PAC file URL (Proxy Automatic Configuration) scripts. Only used if UseIESettings is enabled.</param>
        protected void WriteProxyConfigurationScriptUrl(RegistryKey proxyKey, string value)
        {
            this.WriteProxyStringValue(proxyKey, _cProxyConfigurationScriptUrl, value);
        }

        /// <summary>
        /// Read 'UseProxyServer' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if settings need to use specified proxy server (set with 'ProxyServerUrl').</returns>
        protected bool ReadUseProxyServer(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cUseProxyServer);
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'true' if settings need to use specified proxy server (set with 'ProxyServerUrl').</param>
        protected void WriteUseProxyServer(RegistryKey proxyKey, bool value)
        {
            this.WriteProxyDWordValue(proxyKey, _cUseProxyServer, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'ProxyServerUrl' registry value as a string.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>address of the specific proxy server to use to connect.</returns>
        protected string ReadProxyServerUrl(RegistryKey proxyKey)
        {
            string value = this.ReadProxyStringValue(proxyKey, _cProxyServerUrl);
            if (value != null)
            {
                return value;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Write 'ProxyServerUrl' value as a string registry value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">address of the specific proxy server to use to connect.</param>
        protected void WriteProxyServerUrl(RegistryKey proxyKey, string value)
        {
            this.WriteProxyStringValue(proxyKey, _cProxyServerUrl, value);
        }

        /// <summary>
        /// Read 'LocalAddressBypass' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if the local addresses will bypass proxy</returns>
        protected bool ReadLocalAddressBypass(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cLocalAddressBypass);
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'true' if the local addresses will bypass proxy</param>
        protected void WriteLocalAddressBypass(RegistryKey proxyKey, bool value)
        {
            this.WriteProxyDWordValue(proxyKey, _cLocalAddressBypass, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'ProxyBypassList' registry value as a string.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>List of addresses that will bypass proxy</returns>
        protected string[] ReadProxyBypassList(RegistryKey proxyKey)
        {
            // A missing value becomes an empty array, so building the list never receives null.
            string[] value = this.ReadProxyMultiStringValue(proxyKey, _cProxyBypassList);
            if (value != null)
            {
                return value;
            }
            else
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Write 'ProxyBypassList' value as a string registry value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">List of addresses that will bypass proxy</param>
        protected void WriteProxyBypassList(RegistryKey proxyKey, string[] value)
        {
            this.WriteProxyMultiStringValue(proxyKey, _cProxyBypassList, value);
        }

        /// <summary>
        /// Read 'UseCurrentLoggedInUser' registry value and convert to 'bool' type
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>'true' if current user needs to be used ot he proxy server.</returns>
        protected bool ReadUseCurrentLoggedInUser(RegistryKey proxyKey)
        {
            int? regValue = this.ReadProxyDWordValue(proxyKey, _cUseCurrentLoggedInUser);
            if ((regValue != null) && (regValue != 0))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Write 'True' or 'False' as registry value 1 or 0 respectively.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">'true' if current user needs to be used ot he proxy server.</param>
        protected void WriteUseCurrentLoggedInUser(RegistryKey proxyKey, bool value)
        {
            this.WriteProxyDWordValue(proxyKey, _cUseCurrentLoggedInUser, value ? 1 : 0);
        }

        /// <summary>
        /// Read 'ProxyUser' registry value as a string.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>which user needs to be used to connect to the proxy server.</returns>
        protected string ReadProxyUserName(RegistryKey proxyKey)
        {
            // An empty result means no stored user, and the constructor then skips decryption.
            string value = this.ReadProxyStringValue(proxyKey, _cProxyUserName);
            if (value != null)
            {
                return value;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Write 'Proxy User' value as a string registry value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">which user needs to be used to connect to the proxy server.</param>
        protected void WriteProxyUserName(RegistryKey proxyKey, string value)
        {
            this.WriteProxyStringValue(proxyKey, _cProxyUserName, value);
        }

        /// <summary>
        /// Read 'ProxyPwd' registry value as a string.
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <returns>password to match 'ProxyUser' in order to connect to proxy server</returns>
        protected string ReadProxyPassword(RegistryKey proxyKey)
        {
            string value = this.ReadProxyStringValue(proxyKey, _cProxyPassword);
            if (value != null)
            {
                return value;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Write 'Proxy Password' value as a string registry value
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="value">password to match 'ProxyUser' in order to connect to proxy server</param>
        protected void WriteProxyPassword(RegistryKey proxyKey, string value)
        {
            this.WriteProxyStringValue(proxyKey, _cProxyPassword, value);
        }

        #endregion

        #region Registry Read & Write Protected Methods

        /// <summary>
        /// Read a value as type 'DWord' from registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <returns>Return NULL if failed to read the value</returns>
        protected int? ReadProxyDWordValue(RegistryKey proxyKey, string name)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("ProxyKey: {0} Value Name: {1}", proxyKey, name);

            int? result = null;

            try
            {
                var regValue = proxyKey.GetValue(name);
                // A value of the wrong kind is treated as absent and returns null. For example, a
                // REG_SZ "1" under a flag name reads as false.
                if ((regValue != null) && (proxyKey.GetValueKind(name) == RegistryValueKind.DWord))
                {
                    // The unboxing cast is valid because GetValue returns a REG_DWORD as an int.
                    result = (int)regValue;
                    ft.Log("ProxyKey: {0} Value Name: {1} Read Value: {2}", proxyKey, name, result);
                }
                else
                {
                    ft.Error("Failed to read registry value: {0}\\{1}", proxyKey, name);
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            // This returns null both when the value is absent and when reading it throws.
            return result;
        }

        /// <summary>
        /// Write a 'DWord' value to registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <param name="value">Registry Value</param>
        protected void WriteProxyDWordValue(RegistryKey proxyKey, string name, int value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("ProxyKey: {0} Value Name: {1} Value: {2}", proxyKey, name, value);

            try
            {
                proxyKey.SetValue(name, value, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        /// <summary>
        /// Read a value as type 'String' from registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <returns>Return NULL if failed to read the value</returns>
        protected string ReadProxyStringValue(RegistryKey proxyKey, string name)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("ProxyKey: {0}, Value Name: {1}", proxyKey, name);

            string result = null;

            try
            {
                var regValue = proxyKey.GetValue(name);
                // A REG_EXPAND_SZ or any non-REG_SZ value is treated as absent and returns null.
                // The callers turn that null into an empty string.
                if ((regValue != null) && (proxyKey.GetValueKind(name) == RegistryValueKind.String))
                {
                    result = (string)regValue;
                    // The password is masked in the log by value name. Any new credential value
                    // would need its own check here.
                    ft.Log("ProxyKey: {0} Value Name: {1} Read Value: {2}", proxyKey, name, name == _cProxyPassword ? "****" : result);
                }
                else
                {
                    ft.Error("Failed to read registry value: {0}\\{1}", proxyKey, name);
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            return result;
        }

        /// <summary>
        /// Write a 'String' value to registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <param name="value">Registry Value</param>
        protected void WriteProxyStringValue(RegistryKey proxyKey, string name, string value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The same masking rule applies on write, so the password blob is never logged.
            ft.Log("ProxyKey: {0} Value Name: {1} Value: {2}", proxyKey, name, name == _cProxyPassword ? "****" : value);

            try
            {
                proxyKey.SetValue(name, value, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        /// <summary>
        /// Read a value as type 'MultiString' from registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <returns>Return NULL if failed to read the value</returns>
        protected string[] ReadProxyMultiStringValue(RegistryKey proxyKey, string name)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("ProxyKey: {0} Value Name: {1}", proxyKey, name);

            string[] result = null;

            try
            {
                var regValue = proxyKey.GetValue(name);
                if ((regValue != null) && (proxyKey.GetValueKind(name) == RegistryValueKind.MultiString))
                {
                    // The cast is valid because GetValue returns a REG_MULTI_SZ as a string array.
                    result = (string[])regValue;

                    // Log the individual strings
                    StringBuilder logBuilder = new StringBuilder(256);

                    logBuilder.Append("[");
                    for (int i = 0; i < result.Length; i++)
                    {
                        string s = result[i];
                        logBuilder.Append(s);
                        if (i == (result.Length - 1))
                        {
                            logBuilder.Append("]");
                        }
                        else
                        {
                            logBuilder.Append(", ");
                        }
                    }

                    // For an empty array the loop never runs, so the closing bracket is added here
                    // and the log shows "[]".
                    if (result.Length == 0)
                    {
                        logBuilder.Append("]");
                    }

                    ft.Log("ProxyKey: {0} Value Name: {1} Read Value: {2}", proxyKey, name, logBuilder.ToString());
                }
                else
                {
                    ft.Error("Failed to read registry value: {0}\\{1}", proxyKey, name);
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            return result;
        }

        /// <summary>
        /// Write a 'MultiString' value to registry key
        /// </summary>
        /// <param name="proxyKey">Proxy Registry Key</param>
        /// <param name="name">Registry Value name</param>
        /// <param name="value">Registry Value</param>
        protected void WriteProxyMultiStringValue(RegistryKey proxyKey, string name, string[] value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Log the individual strings
            StringBuilder logBuilder = new StringBuilder(256);

            logBuilder.Append("[");
            // The value must not be null, because its length is used to build the log text.
            // WriteToRegistry always passes ToArray() of a list.
            for (int i = 0; i < value.Length; i++)
            {
                string s = value[i];
                logBuilder.Append(s);
                if (i == (value.Length - 1))
                {
                    logBuilder.Append("]");
                }
                else
                {
                    logBuilder.Append(", ");
                }
            }

            // An empty array logs as "[]" because the loop adds no closing bracket.
            if (value.Length == 0)
            {
                logBuilder.Append("]");
            }

            ft.Log("ProxyKey: {0} Value Name: {1} Value: {2}", proxyKey, name, logBuilder.ToString());

            try
            {
                // MultiString keeps each bypass entry as a separate string.
                // ReadProxyMultiStringValue accepts only this kind.
                proxyKey.SetValue(name, value, RegistryValueKind.MultiString);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }


        #endregion

    }
}

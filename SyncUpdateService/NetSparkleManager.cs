/*
 * Checks an appcast feed for a newer build and installs it silently from a Windows service.
 * IsUpdateAvailable and DoUpdate each build their own short-lived Sparkle from the same feed URL
 * and reference assembly path. The URL is the built-in live or test one, replaced by a registry
 * override when one is set. Both apply the proxy settings held in this manager. DoUpdate hands off
 * to HandleUpdate, which reuses the download cached in _downloadedItem when it still matches and
 * passes the DSA check, or else downloads and checks the item again. If the installed .NET
 * Framework is older than the item requires, it sends an UpdateAvailable event over a named pipe
 * instead of running the installer.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using AppLimit.NetSparkle;
using Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe;
using SyncCommon;
using JalvaRa.Diagnostics;
using JalvaRa.Network;
using System.Security.Principal;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;
using Obrotro.MeldaRix.GarsaVan.IPC;

namespace SyncUpdateService
{
    internal class NetSparkleManager
    {
        /// <summary>
        /// Last download that passed sparkle.Check, kept across DoUpdate calls. It is replaced only
        /// after a new download passes, and the old item is disposed first, which deletes its file.
        /// </summary>
        private NetSparkleDownloadedItem _downloadedItem;

        /// <summary>
        /// Registry value name for update url override property
        /// </summary>
        protected const string _appCastUrlOverrideValueName = @"AppCastUrl";

        /// <summary>
        /// Registry value name to disable requirement of DSA signature
        /// </summary>
        protected const string _disableRequireDSASignatureValueName = @"DisableRequireDSASignature";

        /// <summary>
        /// Name of the reference assembly configured in the AppCast.xml 
        /// </summary>
        protected const string _referenceAssemblyFileName = @"JalvaRa.dll";

        /// <summary>
        /// Proxy information
        /// </summary>
        protected IWebProxy _proxy;

        /// <summary>
        /// Proxy credentials
        /// </summary>
        protected WindowsIdentity _proxyUser;

        /// <summary>
        /// The maximum version that the process should try to update to.
        /// </summary>
        protected Version _canaryMaxVersion;

        public NetSparkleManager()
        {
        }

        public IWebProxy Proxy
        {
            get => _proxy;
	        set => _proxy = value;
        }

        public WindowsIdentity ProxyUser
        {
            get => _proxyUser;
            // The manager owns the assigned identity: the previous one is disposed when a new
            // value is set.
            set
            {
                _proxyUser?.Dispose();
                _proxyUser = value;
            }
        }

        public Version CanaryMaxVersion
        {
            get => _canaryMaxVersion;
	        set => _canaryMaxVersion = value;
        }

        /// <summary>
        /// Look for an update and use the user's cache file if it exists as an optimization.
        /// </summary>
        public bool IsUpdateAvailable(out NetSparkleAppCastItem latestVersion)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            latestVersion = null;
            bool result = false;

            try
            {
                string appCastUrl = GetPredefinedAppCastUrl();
                string appCastUrlOverride = GetAppCastUrlOverride();
                // GetAppCastUrlOverride returns string.Empty when the registry value is absent, so
                // the built-in URL is kept in that case.
                if (appCastUrlOverride != string.Empty)
                {
                    appCastUrl = appCastUrlOverride;
                }

                trace.Log(@"AppCastUrl: {0}", appCastUrl);

                string referenceAssemblyPath = GetReferenceAssemblyPath();

                trace.Log(@"Reference assembly path: {0}", referenceAssemblyPath);

                // A new Sparkle is created and disposed on each check; nothing from it outlives
                // this call except latestVersion.
                using (Sparkle sparkle = new Sparkle(appCastUrl, referenceAssemblyPath))
                {
	                if (Proxy != null)
	                {
		                sparkle.SetWebProxy(Proxy);
	                }

	                if (Proxy != null && ProxyUser != null)
	                {
		                // The proxy user is applied only together with a proxy. A fresh identity
		                // is built from the token, so Sparkle gets its own object rather than the
		                // one the ProxyUser setter disposes on replacement.
		                WindowsIdentity identity = new WindowsIdentity(ProxyUser.Token); 
	                    
		                sparkle.SetWebProxyUser(identity);
	                }

	                if (CanaryMaxVersion != null)
	                {
		                // The canary cap limits only this availability check. DoUpdate does not
		                // set it and installs whatever item it is given.
		                sparkle.SetCanaryMaxVersion(CanaryMaxVersion);
	                }

	                NetSparkleConfiguration configuration = new NetSparkleConfiguration(referenceAssemblyPath);
                    result = sparkle.IsUpdateRequired(configuration, out latestVersion, true);
	                if (result)
	                {
		                trace.Log(@"AppCast => UpdateAvailable is true");

                        if (latestVersion != null)
		                {
                            trace.Log(@"LatestVersion.AppName: {0}", latestVersion.AppName ?? "<null>");
                            trace.Log(@"LatestVersion.AppVersionInstalled: {0}", latestVersion.AppVersionInstalled ?? "<null>");
                            trace.Log(@"LatestVersion.Version: {0}", latestVersion.Version ?? "<null>");
                            trace.Log(@"LatestVersion.ReleaseNotesLink: {0}", latestVersion.ReleaseNotesLink ?? "<null>");
                            trace.Log(@"LatestVersion.DownloadLink: {0}", latestVersion.DownloadLink ?? "<null>");
                            trace.Log(@"LatestVersion.DSASignature: {0}", latestVersion.DSASignature ?? "<null>");
                            trace.Log(@"LatestVersion.MinimumSystemVersion: {0}", latestVersion.MinimumSystemVersion ?? "<null>");
                            trace.Log(@"LatestVersion.MaximumSystemVersion: {0}", latestVersion.MaximumSystemVersion ?? "<null>");
                            trace.Log(@"LatestVersion.MinNetFramework: {0}", latestVersion.MinNetFramework ?? "<null>");
		                }
	                }
	                else
	                {
		                trace.Log(@"AppCast => UpdateAvailable is false");
	                }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the caller sees false.
                trace.Except(e);
            }

            trace.Log(@"Update available: {0}", result);

            trace.Exit();

            return result;
        }

        /// <summary>
        /// A cached file is reused only if its item compares equal to the requested one, the file
        /// still exists, and the DSA check passes against this Sparkle. Any miss returns false with
        /// a null path, which makes HandleUpdate download the item again.
        /// </summary>
        private bool TryGetCachedDownload(Sparkle sparkle, NetSparkleAppCastItem item, out string downloadPath)
        {
	        downloadPath = null;

	        if (_downloadedItem == null)
	        {
		        return false;
	        }

            if (_downloadedItem.IsValidFor(item) && NetSparkleCheckAndInstall.CheckDSA(sparkle, item, _downloadedItem.DownloadedFilePath))
            {
                downloadPath = _downloadedItem.DownloadedFilePath;
                return true;
            }

            return false;
        }

        /// <summary>
        /// latestVersion is normally the item returned by IsUpdateAvailable. Exceptions from the
        /// download, check or install are logged and swallowed here.
        /// </summary>
        public void DoUpdate(NetSparkleAppCastItem latestVersion, WindowsIdentity syncUserSessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                string appCastUrl = GetPredefinedAppCastUrl();

                string appCastUrlOverride = GetAppCastUrlOverride();
                if (appCastUrlOverride != string.Empty)
                {
                    appCastUrl = appCastUrlOverride;
                }

                trace.Log(@"AppCastUrl: {0}", appCastUrl);

                string referenceAssemblyPath = GetReferenceAssemblyPath();

                trace.Log(@"Reference assembly path: {0}", referenceAssemblyPath);

                using (Sparkle sparkle = new Sparkle(appCastUrl, referenceAssemblyPath))
                {
	                // These flags set up an unattended install from a service: no UI, a
	                // synchronous download, and no quitting or restarting of the app around the
	                // installer.
	                sparkle.EnableSilentMode = true;
	                sparkle.EnableServiceMode = true;
	                sparkle.EnableDoNotQuitWhenUpdateLaunched = true;
	                sparkle.EnableDoNotRestartAppAfterUpdateCompleted = true;
	                sparkle.EnableSyncDownload = true;

	                // A DSA signature is required unless the registry DWORD is present and
	                // nonzero.
	                if (!IsRequireDSASignatureDisabled())
	                {
	                    sparkle.EnableRequireDSASignature = true;
	                }

	                if (Proxy != null)
	                {
		                sparkle.SetWebProxy(Proxy);
	                }

	                if (Proxy != null && ProxyUser != null)
	                {
		                WindowsIdentity identity = new WindowsIdentity(ProxyUser.Token);
		                sparkle.SetWebProxyUser(identity);
					}

					string logFilePath = GetLogFilePath("SyncUpdateMsiLog.log");

					// Windows Installer options: quiet, no reboot, verbose log written to the
					// timestamped file, and a public property that marks the run as started by
					// this service.
					sparkle.InstallerCmdLineArguments = "/quiet /norestart /l*v \"" + logFilePath + "\" LAUNCHED_FROM_UPDATE_SERVICE=1";
                    HandleUpdate(sparkle, latestVersion, syncUserSessionId);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// When both a proxy and a proxy user are set, the whole download, check and install
        /// sequence runs impersonated. The finally block reverts this even on an early return.
        /// </summary>
        void HandleUpdate(Sparkle sparkle, NetSparkleAppCastItem update, WindowsIdentity syncUserSessionId)
        {
	        MethodBase currentMethod = MethodBase.GetCurrentMethod();

	        Trace.TraceInformation($"Sparkle:{currentMethod} Entry");

	        System.Security.Principal.WindowsImpersonationContext impersonated = null;
	        if (sparkle.Proxy != null && sparkle.ProxyUser != null)
	        {
                Trace.TraceInformation($"Sparkle:{currentMethod} Impersonating user with Sid {sparkle.ProxyUser.User}");
		        impersonated = sparkle.ProxyUser.Impersonate();
	        }

            try
            {
	            if (!TryGetCachedDownload(sparkle, update, out string downloadPath))
	            {
		            // The cache missed, so the item is downloaded; a failed check returns without
		            // caching the file.
		            downloadPath = sparkle.Download(update);
		            if (!sparkle.Check(update, downloadPath))
		            {
			            return;
		            }

                    _downloadedItem?.Dispose();

		            _downloadedItem = new NetSparkleDownloadedItem()
		            {
			            DownloadedFilePath = downloadPath,
			            UpdateVersionItem = update
		            };
	            }

	            // When the framework is too old the installer is never run here; the event
	            // receiver gets the file path instead.
	            if (NeedFrameworkUpdate(update))
	            {
					// If we're here, it means that the update is for a different
					// user than the user that's running this process (service).
					// The user of the update is a non-admin privilege. The MSI runs  
					// under 'LocalSystem' account and would not be able to save
					// the update in the system to user's temp folder, and therefore
					// we are copying the update file to user's temp folder ourselves.

					if (impersonated == null)
					{
						// The copy is made only when not impersonating. If the copy fails, the
						// service-side path is sent unchanged.
						downloadPath = TryCopyToUserSession(downloadPath, syncUserSessionId);
					}

					NotifyNeedFrameworkUpgrade(update, downloadPath);
					return;
	            }

	            // Reached only when the installed framework meets the item's minimum, or when it
	            // has none.
	            sparkle.Install(downloadPath);
            }
            finally
            {
	            impersonated?.Dispose();

                Trace.TraceInformation($"Sparkle:{currentMethod} Exit");
            }
        }

        private static bool NeedFrameworkUpdate(NetSparkleAppCastItem update)
        {
	        if (string.IsNullOrEmpty(update.MinNetFramework))
	        {
		        return false;
	        }

	        Version minimumVersion = new Version(update.MinNetFramework);
			Version installedVersion = DotNetVersion.Installed;

	        return installedVersion < minimumVersion;
        }

        /// <summary>
        /// If copy fails the method returns the provided file path.
        /// This way client will remain agnostic to the success or failure of the copy.
        /// </summary>
        private static string TryCopyToUserSession(string filePath, WindowsIdentity userSessionId)
        {
	        try
	        {
		        string copyPath;
		        byte[] content = System.IO.File.ReadAllBytes(filePath);
		        // Impersonation applies while the path is resolved and the file is written, so
		        // LocalApplicationData points to the sync user's profile and the write runs with
		        // that user's rights. The source is read under the service account.
		        using (userSessionId.Impersonate())
		        {
			        copyPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				        @"Temp", 
				        System.IO.Path.GetFileName(filePath));
		        
			        Trace.TraceInformation($"Copying [{filePath}] -> [{copyPath}]");
			        System.IO.File.WriteAllBytes(copyPath, content);
		        }

				return copyPath;
	        }
	        catch (Exception e)
	        {
		        Trace.TraceError($"TryCopyToUserSession failed : {e.StackTrace}");
	        }

	        return filePath;
        }

        private static void NotifyNeedFrameworkUpgrade(NetSparkleAppCastItem update, string updateFilePath)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (update == null || updateFilePath == null)
            {
                return;
            }

            // The event carries the installed and required framework versions and the installer
            // path. It is serialized and sent to the argument listener pipe.
            UpdateAvailable updateEvent = new UpdateAvailable
            {
	            CurrentFrameworkVersion = DotNetVersion.Installed.ToString(),
				RequiredFrameworkVersion = update.MinNetFramework,
				UpdateFilePath = updateFilePath
			};

	        string cmd = Serializer.Serialize(updateEvent);

            trace.Log($"Sending event[{cmd}]->Pipe[{Constants.ArgListenerPipeName}]");
            new Sender(Constants.ArgListenerPipeName).Send(cmd);
            trace.Exit();
        }

        /// <summary>
        /// For example, "SyncUpdateMsiLog.log" splits into the name "SyncUpdateMsiLog" and the
        /// extension ".log". A name with no dot, or whose only dot is the first character, keeps
        /// its whole text and gets ".log" appended.
        /// </summary>
        protected static string GetLogFilePath(string logFileName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string logFilePath = string.Empty;
            string fileExtention = ".log";
            int lastDotPos = logFileName.LastIndexOf('.');

            if (lastDotPos > 0)
            {
                fileExtention = logFileName.Substring(lastDotPos);
                logFileName = logFileName.Substring(0, lastDotPos);
            }

            logFilePath = System.IO.Path.GetTempPath() + "\\MeldaRix";

            // Create the MeldaRix directory if not exists
            if (!System.IO.Directory.Exists(logFilePath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(logFilePath);
                }
                catch
                {
                    // Use the temp directory if cannot create the MeldaRix directory.
                    logFilePath = System.IO.Path.GetTempPath();
                }
            }

            // Both the subfolder and the fallback temp path end up with a trailing separator
            // before the file name is appended.
            if (!logFilePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCulture))
            {
                logFilePath += System.IO.Path.DirectorySeparatorChar.ToString();
            }

            // For example, "SyncUpdateMsiLog.log" at 2:05:09 PM becomes
            // ...\MeldaRix\SyncUpdateMsiLog_YYYY-MM-DD_14-05-09.log, with the date filled in. A
            // new name every second keeps logs from being overwritten.
            logFilePath = string.Format(@"{0}{1}_{2:yyyy-MM-dd}_{2:HH-mm-ss}{3}", logFilePath, logFileName, DateTime.Now, fileExtention);
            trace.Log(FunctionTraceLevel.Verbose, @"LogFilePath: {0}", logFilePath);
            return logFilePath;
        }

        /// <summary>
        /// Get application update url override from registry or empty string
        /// </summary>
        protected static string GetAppCastUrlOverride()
        {
            string appCastUrlOverride = string.Empty;
            // The empty string is the "no override" marker that both callers compare against.
            if (RegistryHelper.CheckStringValueExist(_appCastUrlOverrideValueName))
            {
                appCastUrlOverride = RegistryHelper.ReadStringValue(_appCastUrlOverrideValueName);
            }

            return appCastUrlOverride;
        }

        /// <summary>
        /// Return predefined live or test app cast url depending on running environment
        /// </summary>
        /// <returns></returns>
        protected static string GetPredefinedAppCastUrl()
        {
            const string testDomain = @"meldarixtest.com";
            string domainForExchange = SyncCommon.Settings.Settings.Options.DomainForExchange;

            // The comparison ignores case. Any other domain, including null, selects the live
            // feed.
            if (!string.Equals(testDomain, domainForExchange, StringComparison.OrdinalIgnoreCase))
            {
                return Properties.Settings.Default.PredefinedLiveAppCastUrl;
            }

            return Properties.Settings.Default.PredefinedTestAppCastUrl;
        }

        protected static bool IsRequireDSASignatureDisabled()
        {
            bool requireDSASignatureDisabled = false;

            // An absent value leaves signature checking required; only a nonzero value disables
            // it.
            if (RegistryHelper.CheckDWordValueExist(_disableRequireDSASignatureValueName))
            {
                if (RegistryHelper.ReadDWordValue(_disableRequireDSASignatureValueName) != 0)
                {
                    requireDSASignatureDisabled = true;
                }
                else
                {
                    requireDSASignatureDisabled = false;
                }
            }

            return requireDSASignatureDisabled;
        }

        protected static string GetReferenceAssemblyPath()
        {
            // The reference assembly is expected beside the service's executable. Its version is
            // what gets compared against the feed. (Under Mono the process's main module is the
            // runtime, not the service.)
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar + _referenceAssemblyFileName;
        }
    }
}

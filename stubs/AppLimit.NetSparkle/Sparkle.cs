// Stand-in for AppLimit.NetSparkle, the update library that the update service (018) was built
// with; no package registry serves it. Only the members that 018 calls, doing the work itself:
// Sparkle reads the app cast (an RSS feed) from any address WebClient opens (http, https, file),
// takes the newest item above the reference assembly's version and not above the canary limit,
// downloads it through the given proxy (always synchronously), checks its DSA signature against
// the public key in NetSparkle_DSA.pub beside the reference assembly, and starts the installer
// (msiexec for an .msi). It shows no window and never ends or restarts the program that calls it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;

namespace AppLimit.NetSparkle
{
    public class Sparkle : IDisposable
    {
        /// <summary>
        /// The DSA public key (XML, as DSA.ToXmlString(false) writes it) that signatures are checked
        /// against; the installer puts it beside the reference assembly.
        /// </summary>
        public const string PublicKeyFileName = "NetSparkle_DSA.pub";

        private readonly string _appCastUrl;
        private readonly string _referenceAssemblyPath;
        private Version _canaryMaxVersion;

        public Sparkle(string appCastUrl, string referenceAssemblyPath)
        {
            _appCastUrl = appCastUrl;
            _referenceAssemblyPath = referenceAssemblyPath;
        }

        public bool EnableSilentMode { get; set; }
        public bool EnableServiceMode { get; set; }
        public bool EnableDoNotQuitWhenUpdateLaunched { get; set; }
        public bool EnableDoNotRestartAppAfterUpdateCompleted { get; set; }
        public bool EnableSyncDownload { get; set; }
        public bool EnableRequireDSASignature { get; set; }

        /// <summary>
        /// Arguments given to the installer after the package.
        /// </summary>
        public string InstallerCmdLineArguments { get; set; }

        public IWebProxy Proxy { get; private set; }

        /// <summary>
        /// The user whom the feed and the download are fetched as (for the proxy's sign-in);
        /// Sparkle disposes it.
        /// </summary>
        public WindowsIdentity ProxyUser { get; private set; }

        internal string PublicKeyPath => Path.Combine(Path.GetDirectoryName(_referenceAssemblyPath), PublicKeyFileName);

        public void SetWebProxy(IWebProxy proxy)
        {
            Proxy = proxy;
        }

        public void SetWebProxyUser(WindowsIdentity proxyUser)
        {
            ProxyUser?.Dispose();
            ProxyUser = proxyUser;
        }

        public void SetCanaryMaxVersion(Version canaryMaxVersion)
        {
            _canaryMaxVersion = canaryMaxVersion;
        }

        /// <summary>
        /// True with the newest item of the app cast that is newer than the installed version and
        /// not newer than the canary limit. The feed is read on every call; this stand-in keeps no
        /// cache, whatever useCache says. Throws when the feed or the reference assembly can't be read.
        /// </summary>
        public bool IsUpdateRequired(NetSparkleConfiguration configuration, out NetSparkleAppCastItem latestVersion, bool useCache)
        {
            latestVersion = null;
            string appCast;
            using (ProxyUser?.Impersonate())
            using (WebClient client = CreateWebClient())
            {
                appCast = client.DownloadString(_appCastUrl);
            }

            foreach (NetSparkleAppCastItem item in NetSparkleAppCastItem.ReadAppCast(appCast, configuration.InstalledVersion.ToString()))
            {
                Version version = item.ParsedVersion;
                if (version != null && version > configuration.InstalledVersion
                    && (_canaryMaxVersion == null || version <= _canaryMaxVersion)
                    && (latestVersion == null || item.CompareTo(latestVersion) > 0))
                {
                    latestVersion = item;
                }
            }

            return latestVersion != null;
        }

        /// <summary>
        /// Downloads the item into the temp folder and returns the file's path.
        /// </summary>
        public string Download(NetSparkleAppCastItem item)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            using (ProxyUser?.Impersonate())
            using (WebClient client = CreateWebClient())
            {
                client.DownloadFile(item.DownloadLink, path);
            }

            Trace.TraceInformation("Sparkle: downloaded {0} to {1}", item.DownloadLink, path);
            return path;
        }

        public bool Check(NetSparkleAppCastItem item, string path)
        {
            return NetSparkleCheckAndInstall.CheckDSA(this, item, path);
        }

        /// <summary>
        /// Starts the installer and returns without waiting for it: msiexec /i for an .msi package,
        /// else the file itself, with InstallerCmdLineArguments. Throws when it can't be started.
        /// </summary>
        public void Install(string path)
        {
            bool msi = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
            var start = new ProcessStartInfo(msi ? "msiexec" : path, (msi ? "/i \"" + path + "\" " : "") + InstallerCmdLineArguments)
            {
                UseShellExecute = false
            };
            Trace.TraceInformation("Sparkle: starting {0} {1}", start.FileName, start.Arguments);
            Process.Start(start)?.Dispose();
        }

        public void Dispose()
        {
            ProxyUser?.Dispose();
            ProxyUser = null;
        }

        private WebClient CreateWebClient()
        {
            var client = new WebClient();
            if (Proxy != null)
            {
                client.Proxy = Proxy;
            }

            return client;
        }
    }

    /// <summary>
    /// What Sparkle compares the app cast with: the version of the reference assembly.
    /// </summary>
    public class NetSparkleConfiguration
    {
        public NetSparkleConfiguration(string referenceAssembly)
        {
            InstalledVersion = System.Reflection.AssemblyName.GetAssemblyName(referenceAssembly).Version;
        }

        public Version InstalledVersion { get; }
    }

    public static class NetSparkleCheckAndInstall
    {
        /// <summary>
        /// True when the file's DSA signature (base64, over the file's SHA-1 hash) given in the item
        /// verifies with the public key, or when no signature is required. A missing signature, key
        /// or file, or a signature that does not match, is false.
        /// </summary>
        public static bool CheckDSA(Sparkle sparkle, NetSparkleAppCastItem item, string path)
        {
            if (!sparkle.EnableRequireDSASignature)
            {
                return true;
            }

            try
            {
                byte[] hash;
                using (var sha1 = SHA1.Create())
                using (FileStream file = File.OpenRead(path))
                {
                    hash = sha1.ComputeHash(file);
                }

                using (var dsa = new DSACryptoServiceProvider())
                {
                    dsa.FromXmlString(File.ReadAllText(sparkle.PublicKeyPath));
                    bool valid = dsa.VerifySignature(hash, Convert.FromBase64String(item.DSASignature));
                    Trace.TraceInformation("Sparkle: DSA signature of {0} {1} the key in {2}", path, valid ? "matches" : "does not match", sparkle.PublicKeyPath);
                    return valid;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Sparkle: signature of {0} not checked: {1}", path, e.Message);
                return false;
            }
        }
    }
}

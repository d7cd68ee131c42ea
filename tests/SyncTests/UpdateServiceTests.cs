using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using AppLimit.NetSparkle;
using JalvaRa.Diagnostics;
using Microsoft.Win32;
using SyncUpdateService;
using Xunit;

namespace SyncTests
{
    /// <summary>
    /// The update service (018). HKLM is Mono's registry, kept under the folder that TestRegistry
    /// points MONO_REGISTRY_PATH at; the service's own key is made as the installer would.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private const string UpdateKey = @"SOFTWARE\Obrotro\MeldaRix\SyncUpdate";

        private static readonly Version Installed = typeof(FunctionTrace).Assembly.GetName().Version;
        private static readonly string Newer = new Version(Installed.Major, Installed.Minor, Installed.Build + 1).ToString();
        /// <summary>
        /// Written beside the test binaries so managers made in this process can check signatures;
        /// deleted in Dispose.
        /// </summary>
        private static readonly string PublicKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Sparkle.PublicKeyFileName);

        private readonly TestHome _home = new TestHome();
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string _previousPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Signs every feed; only the public half is written out.
        /// </summary>
        private readonly DSACryptoServiceProvider _key = new DSACryptoServiceProvider(1024);

        public UpdateServiceTests()
        {
            Environment.SetEnvironmentVariable("HOME", _home.Root);
            // PublishFeed opens this key for writing, which yields null if the key does not exist
            // yet.
            Registry.LocalMachine.CreateSubKey(UpdateKey).Dispose();
            File.WriteAllText(PublicKey, _key.ToXmlString(false));

            // msiexec is the stand-in, which writes its command line into the log it is given.
            Environment.SetEnvironmentVariable("PATH", Installer + ":" + _previousPath);
        }

        /// <summary>
        /// Prepended to PATH with ':', the Unix separator, so this msiexec is found first.
        /// </summary>
        private static string Installer => Path.Combine(TestHome.RepoRoot, "stubs", "msiexec");

        private static string[] InstallerLogs(string temp)
        {
            var logs = Path.Combine(temp, "MeldaRix");
            // A missing log folder counts as no installs, so snapshots taken before any run still
            // compare.
            return Directory.Exists(logs) ? Directory.GetFiles(logs, "SyncUpdateMsiLog_*") : new string[0];
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            Environment.SetEnvironmentVariable("PATH", _previousPath);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
            Directory.Delete(TestRegistry.Folder, true);
            File.Delete(PublicKey);
            // The manager downloads the package into the temp folder under its own file name.
            File.Delete(Path.Combine(Path.GetTempPath(), "MeldaRixSync-" + Newer + ".msi"));
            try
            {
                // Non-recursive delete throws an IOException when logs remain or the folder is
                // missing; either is ignored.
                Directory.Delete(Path.Combine(Path.GetTempPath(), "MeldaRix"));
            }
            catch (IOException)
            {
            }

            _key.Dispose();
            _home.Dispose();
        }

        /// <summary>
        /// Writes a package and an app cast offering it as the given version, and points the
        /// service's AppCastUrl at the app cast.
        /// </summary>
        private string PublishFeed(string version, byte[] signedContent = null)
        {
            // Random bytes give every package a distinct content and signature.
            var package = Path.Combine(_home.Root, "MeldaRixSync-" + version + ".msi");
            File.WriteAllBytes(package, Guid.NewGuid().ToByteArray());
            // signedContent lets a test sign bytes other than the package, giving a signature that
            // fails.
            var signature = Convert.ToBase64String(_key.SignData(signedContent ?? File.ReadAllBytes(package)));
            var feed = Path.Combine(_home.Root, "appcast.xml");
            // The unsigned 0.9 item is there so the newest item has to be chosen, not the first.
            File.WriteAllText(feed, "<rss version=\"2.0\" xmlns:sparkle=\"urn:sparkle\"><channel><title>MeldaRix Sync</title>" +
                "<item><title>Old</title><enclosure url=\"" + new Uri(package).AbsoluteUri + "\" sparkle:version=\"0.9\" /></item>" +
                "<item><title>" + version + "</title><enclosure url=\"" + new Uri(package).AbsoluteUri + "\" sparkle:version=\"" + version +
                "\" sparkle:dsaSignature=\"" + signature + "\" /></item></channel></rss>");
            using (var key = Registry.LocalMachine.OpenSubKey(UpdateKey, true))
            {
                key.SetValue("AppCastUrl", new Uri(feed).AbsoluteUri);
            }

            return package;
        }

        [Fact]
        public void ServiceFromItsStartInstallsANewerSignedVersionThenStops()
        {
            var package = PublishFeed(Newer);
            var service = Path.Combine(_home.Root, "service");
            Directory.CreateDirectory(service);
            // A copy of the build folder lets the test key sit beside the service without touching
            // the build output.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(TestHome.Program("SyncUpdateService", "SyncUpdateService.exe"))))
            {
                File.Copy(file, Path.Combine(service, Path.GetFileName(file)));
            }

            File.Copy(PublicKey, Path.Combine(service, Sparkle.PublicKeyFileName), true);
            var registry = Path.Combine(_home.Root, "registry");
            // Mono keeps each registry key as a lowercased folder holding values.xml.
            var updateKey = Path.Combine(registry, "LocalMachine", "software", "obrotro", "meldarix", "syncupdate");
            Directory.CreateDirectory(updateKey);
            File.WriteAllText(Path.Combine(updateKey, "values.xml"), "<values><value name=\"AppCastUrl\" type=\"string\">" +
                new Uri(Path.Combine(_home.Root, "appcast.xml")).AbsoluteUri + "</value><value name=\"UpdateTimerPollPeriodSeconds\" type=\"int\">30</value>" +
                "<value name=\"EnableAutoUpdateCapability\" type=\"int\">1</value></values>");
            // --no-daemon keeps the service in this process, so its id can be signalled and
            // awaited; the lock file stays inside the test home.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + Path.Combine(_home.Root, "service.lock") +
                "\" -d:\"" + service + "\" SyncUpdateService.exe") { UseShellExecute = false };
            var temp = Path.Combine(_home.Root, "tmp");
            start.EnvironmentVariables["HOME"] = _home.Root;
            start.EnvironmentVariables["TMPDIR"] = temp;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                // The first check comes one poll period (30 s at the least) after the start.
                Wait.Until(() => InstallerLogs(temp).Length > 0, 90);
                // SIGTERM lets mono-service stop the service normally, which logs the expected
                // termination.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(30000));
            }

            var download = Path.Combine(temp, Path.GetFileName(package));
            var command = File.ReadAllText(InstallerLogs(temp).Single());
            Assert.StartsWith("msiexec /i " + download + " /quiet /norestart /l*v ", command);
            Assert.EndsWith(" LAUNCHED_FROM_UPDATE_SERVICE=1", command.TrimEnd());
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(download));
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_home.Root, "Library", "Logs", "MeldaRix", "SyncEngine")).Single());
            Assert.Contains("MainThread terminated (expected)", log);
            // After handing the package to the installer the service records VersionTimestampUTC
            // in its key.
            Assert.Contains("\"VersionTimestampUTC\"", File.ReadAllText(Path.Combine(updateKey, "values.xml")));
        }

        [Fact]
        public void NoUpdateForTheInstalledVersionOrPastTheCanaryLimit()
        {
            PublishFeed(Installed.ToString());
            NetSparkleAppCastItem latest;
            Assert.False(new NetSparkleManager().IsUpdateAvailable(out latest));

            PublishFeed(Newer);
            // A canary limit at the installed version caps out the newer one.
            Assert.False(new NetSparkleManager { CanaryMaxVersion = Installed }.IsUpdateAvailable(out latest));
        }

        [Fact]
        public void DownloadWithABadSignatureIsNotInstalled()
        {
            PublishFeed(Newer, new byte[] { 1, 2, 3 });
            var manager = new NetSparkleManager();

            NetSparkleAppCastItem latest;
            Assert.True(manager.IsUpdateAvailable(out latest));
            // Taken before DoUpdate; after the pause the set must be unchanged, so no installer
            // ran.
            var logs = InstallerLogs(Path.GetTempPath());
            manager.DoUpdate(latest, null);

            Thread.Sleep(1000);
            Assert.Equal(logs, InstallerLogs(Path.GetTempPath()));
        }

        private class UserSession : SessionManager
        {
            public UserSession()
            {
                // Session 1 mapped to a user SID makes the manager treat a user as logged on.
                _syncUserSessionIdToUserSid[1] = "S-1-5-21-1000";
            }
        }

        private static void SetProxy(string key, string name, object value)
        {
            using (var proxy = Registry.LocalMachine.CreateSubKey(key))
            {
                proxy.SetValue(name, value);
            }
        }

        [Fact]
        public void ProxyComesFromThePolicyThenTheUsersSessionThenTheKeeper()
        {
            // Policy and keeper use different ports so the asserted port shows which one was
            // applied.
            SetProxy(ProxyManager.MeldaRixPoliciesSyncUpdateProxyKey, "UseProxyServer", 1);
            SetProxy(ProxyManager.MeldaRixPoliciesSyncUpdateProxyKey, "ProxyServerUrl", "http://127.0.0.1:3128");
            SetProxy(ProxyManager.MeldaRixSyncUpdateProxyKey, "UseProxyServer", 1);
            SetProxy(ProxyManager.MeldaRixSyncUpdateProxyKey, "ProxyServerUrl", "http://127.0.0.1:8080");
            var manager = new NetSparkleManager();

            Assert.True(ProxyManager.Instance.ConfigureProxyIfNeeded(manager, new SessionManager()));
            Assert.Equal(3128, ((WebProxy)manager.Proxy).Address.Port);

            // A policy that needs the user's context is passed over.
            SetProxy(ProxyManager.MeldaRixPoliciesSyncUpdateProxyKey, "UseIESettings", 1);
            Assert.True(ProxyManager.Instance.ConfigureProxyIfNeeded(manager, new SessionManager()));
            Assert.Equal(8080, ((WebProxy)manager.Proxy).Address.Port);

            // With a user session the user's settings are read as that user, before the keeper; WTS
            // is Windows, so here that fails and the keeper is not used.
            manager.Proxy = null;
            // With the proxy cleared first, Null shows nothing was set when the user's settings
            // cannot be read.
            Assert.False(ProxyManager.Instance.ConfigureProxyIfNeeded(manager, new UserSession()));
            Assert.Null(manager.Proxy);
        }
    }
}

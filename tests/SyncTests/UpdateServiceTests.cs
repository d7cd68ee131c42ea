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
        private static readonly string PublicKey = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Sparkle.PublicKeyFileName);

        private readonly TestHome _home = new TestHome();
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string _previousPath = Environment.GetEnvironmentVariable("PATH");
        private readonly DSACryptoServiceProvider _key = new DSACryptoServiceProvider(1024);

        public UpdateServiceTests()
        {
            Environment.SetEnvironmentVariable("HOME", _home.Root);
            Registry.LocalMachine.CreateSubKey(UpdateKey).Dispose();
            File.WriteAllText(PublicKey, _key.ToXmlString(false));

            // msiexec here is a script that notes its arguments.
            var bin = Path.Combine(_home.Root, "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "msiexec"), "#!/bin/sh\necho \"$@\" > \"" + InstallerArguments + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "msiexec") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + _previousPath);
        }

        private string InstallerArguments => Path.Combine(_home.Root, "msiexec-arguments.txt");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            Environment.SetEnvironmentVariable("PATH", _previousPath);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
            Directory.Delete(TestRegistry.Folder, true);
            File.Delete(PublicKey);
            File.Delete(Path.Combine(Path.GetTempPath(), "MeldaRixSync-" + Newer + ".msi"));
            try
            {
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
            var package = Path.Combine(_home.Root, "MeldaRixSync-" + version + ".msi");
            File.WriteAllBytes(package, Guid.NewGuid().ToByteArray());
            var signature = Convert.ToBase64String(_key.SignData(signedContent ?? File.ReadAllBytes(package)));
            var feed = Path.Combine(_home.Root, "appcast.xml");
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
        public void ServiceStampsItsVersionOnStartAndSnapshotsSessionsOnStop()
        {
            var exe = TestHome.Program("018_SyncUpdateService", "SyncUpdateService.exe");
            var registry = Path.Combine(_home.Root, "registry");
            var updateKey = Path.Combine(registry, "LocalMachine", "software", "obrotro", "meldarix", "syncupdate");
            Directory.CreateDirectory(updateKey);
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:\"" + Path.Combine(_home.Root, "service.lock") +
                "\" -d:\"" + Path.GetDirectoryName(exe) + "\" SyncUpdateService.exe") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = _home.Root;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            var logs = Path.Combine(_home.Root, "Library", "Logs", "MeldaRix", "SyncEngine");
            using (var service = Process.Start(start))
            {
                for (int i = 0; i < 300 && !(Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => File.ReadAllText(f).Contains("Begin to wait"))); i++)
                {
                    Thread.Sleep(100);
                }

                // mono-service sets up its signal handlers only after OnStart has returned.
                Thread.Sleep(1000);
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }

            var log = File.ReadAllText(Directory.GetFiles(logs).Single());
            Assert.Contains("VersionInfo not present in HKLM registry", log);
            Assert.Contains("OnStop: Entry", log);
            Assert.Contains("SessionManager.WriteSyncUserSessionInfosToRegistry: Entry", log);
            Assert.Contains("MainThread terminated (expected)", log);
            var values = File.ReadAllText(Path.Combine(updateKey, "values.xml"));
            Assert.Contains("\"Version\"", values);
            Assert.Contains("\"VersionTimestampUTC\"", values);
        }

        [Fact]
        public void NewerSignedVersionIsFoundDownloadedCheckedAndInstalled()
        {
            var package = PublishFeed(Newer);
            var manager = new NetSparkleManager();

            NetSparkleAppCastItem latest;
            Assert.True(manager.IsUpdateAvailable(out latest));
            Assert.Equal(Newer, latest.Version);
            manager.DoUpdate(latest, null);

            for (int i = 0; i < 100 && !File.Exists(InstallerArguments); i++)
            {
                Thread.Sleep(100);
            }

            var download = Path.Combine(Path.GetTempPath(), Path.GetFileName(package));
            var arguments = File.ReadAllText(InstallerArguments);
            Assert.StartsWith("/i " + download + " /quiet /norestart /l*v ", arguments);
            Assert.Contains("SyncUpdateMsiLog_", arguments);
            Assert.EndsWith(" LAUNCHED_FROM_UPDATE_SERVICE=1", arguments.TrimEnd());
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(download));
        }

        [Fact]
        public void NoUpdateForTheInstalledVersionOrPastTheCanaryLimit()
        {
            PublishFeed(Installed.ToString());
            NetSparkleAppCastItem latest;
            Assert.False(new NetSparkleManager().IsUpdateAvailable(out latest));

            PublishFeed(Newer);
            Assert.False(new NetSparkleManager { CanaryMaxVersion = Installed }.IsUpdateAvailable(out latest));
        }

        [Fact]
        public void DownloadWithABadSignatureIsNotInstalled()
        {
            PublishFeed(Newer, new byte[] { 1, 2, 3 });
            var manager = new NetSparkleManager();

            NetSparkleAppCastItem latest;
            Assert.True(manager.IsUpdateAvailable(out latest));
            manager.DoUpdate(latest, null);

            Thread.Sleep(1000);
            Assert.False(File.Exists(InstallerArguments));
        }

        private class UserSession : SessionManager
        {
            public UserSession()
            {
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
            Assert.False(ProxyManager.Instance.ConfigureProxyIfNeeded(manager, new UserSession()));
            Assert.Null(manager.Proxy);
        }
    }
}

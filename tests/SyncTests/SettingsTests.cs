using System;
using JalvaRa.Diagnostics;
using JalvaRa.MacDefaults;
using JalvaRa.SyncEngine;
using SyncCommon.Settings;
using Xunit;

namespace SyncTests
{
    /// <summary>
    /// Under Mono the settings are the Mac client's preferences, kept by the CoreFoundation
    /// stand-in under $HOME; each test runs with HOME in a temporary folder of its own.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly TestHome _home = new TestHome();
        /// <summary>
        /// Read before the constructor body runs, so this is HOME as it was before the test.
        /// </summary>
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");

        public SettingsTests()
        {
            // xUnit makes a new instance for each test, so every test starts with empty
            // preferences.
            Environment.SetEnvironmentVariable("HOME", _home.Root);
        }

        public void Dispose()
        {
            // HOME is restored before its temporary folder is deleted.
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            _home.Dispose();
        }

        [Fact]
        public void SettingsAreKeptInThePreferencesDomainsUnderTheirNames()
        {
            // On a fresh home every value is its default: unset flags read false, the path limit
            // 260, and an unset opt-out null rather than false.
            Assert.False(Settings.User.IsConfigured);
            Assert.Equal(MigrationPhase.NotStarted, Settings.Migration.Phase);
            Assert.False(Settings.Migration.DoesNeededExists);
            Assert.True(Settings.SyncCapabilities.EnableSync);
            Assert.Equal(260, Settings.FileSystem.MaxPathLength);
            Assert.Null(Settings.Survey.OptOut);

            Settings.User.IsConfigured = true;
            Settings.User.Subdomain = "acme";
            Settings.User.Tld = "meldarix.com";
            Settings.User.UserName = "ann@acme.test";
            Settings.User.AuthType = SfAuthenticationType.oauth_saml;
            Settings.Folders.RootLocation = "/home/ann/MeldaRix";
            Settings.Folders.Personal = "/home/ann/MeldaRix/Personal";
            Settings.Device.ID = "device-42";
            Settings.Device.WipeToken = "wipe-1";
            Settings.Device.IsRemoteWipeReady = true;
            Settings.Migration.Needed = true;
            Settings.Migration.Phase = MigrationPhase.PrimeDB;
            Settings.Migration.LocalPersonalFolderName = "My Files";
            // A UTC time, so the value read back can be compared directly with the one written.
            Settings.Survey.LastTaken = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            Settings.Survey.OptOut = false;
            Settings.SyncCapabilities.RemoteChangePollInterval = TimeSpan.FromMinutes(5);

            Assert.True(Settings.User.IsConfigured);
            Assert.Equal("acme", Settings.User.Subdomain);
            Assert.Equal("meldarix.com", Settings.User.Tld);
            Assert.Equal("ann@acme.test", Settings.User.UserName);
            Assert.Equal(SfAuthenticationType.oauth_saml, Settings.User.AuthType);
            Assert.Equal("/home/ann/MeldaRix", Settings.Folders.RootLocation);
            Assert.Equal("device-42", Settings.Device.ID);
            Assert.True(Settings.Device.IsRemoteWipeReady);
            Assert.True(Settings.Migration.Needed);
            Assert.Equal(MigrationPhase.PrimeDB, Settings.Migration.Phase);
            Assert.Equal("My Files", Settings.Migration.LocalPersonalFolderName);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), Settings.Survey.LastTaken);
            Assert.False(Settings.Survey.OptOut);
            Assert.Equal(TimeSpan.FromMinutes(5), Settings.SyncCapabilities.RemoteChangePollInterval);

            // The folders are cached: their values must also be in the domain, under the names
            // the unlink tool reads; the device id belongs to the engine's domain.
            Assert.Equal("/home/ann/MeldaRix/Personal", DefaultsHelper.GetStringValue(SfAppDomain.SfDesktop, "PersonalFolderRootLocation"));
            Assert.Equal("/home/ann/MeldaRix", DefaultsHelper.GetStringValue(SfAppDomain.SfDesktop, "SyncRootLocation"));
            Assert.Equal("device-42", DefaultsHelper.GetStringValue(SfAppDomain.SyncEngine, "DeviceId"));

            // Once the key is removed, the value reads back as null.
            Settings.Device.Remove("WipeToken");
            Assert.Null(Settings.Device.WipeToken);

            // The id is made on the first read and kept: the second read returns the same value.
            var ensDeviceId = Settings.Device.EnsDeviceId;
            Assert.False(string.IsNullOrEmpty(ensDeviceId));
            Assert.Equal(ensDeviceId, Settings.Device.EnsDeviceId);
        }

        [Fact]
        public void PolicyIsReadFromTheDomainAndUnsetValuesAreNull()
        {
            // With nothing saved, the policy flag is false and the other policy values are null.
            Assert.False(Settings.Policy.PreventSelectiveSync);
            Assert.Null(Settings.Policy.MaxSyncWorkers);
            Assert.Null(Settings.Policy.AuthenticationType);
            Assert.Null(Settings.Policy.FolderIds);

            DefaultsHelper.SaveBooleanValue(SfAppDomain.SfDesktop, "PreventSelectiveSync", true);
            DefaultsHelper.SaveNumericValue(SfAppDomain.SfDesktop, "MaxSyncWorkers", 3);
            DefaultsHelper.SaveStringValue(SfAppDomain.SfDesktop, "AuthenticationType", "InBrowser");
            DefaultsHelper.SaveStringValue(SfAppDomain.SfDesktop, "FolderIds", "fo-team");
            // The shared secret is kept in the engine's domain under the name CustomSharedKey, not
            // under the property's name.
            DefaultsHelper.SaveStringValue(SfAppDomain.SyncEngine, "CustomSharedKey", "shared-1");

            Assert.True(Settings.Policy.PreventSelectiveSync);
            Assert.Equal(3, Settings.Policy.MaxSyncWorkers);
            Assert.Equal(Settings.PolicySettings.AuthType.InBrowser, Settings.Policy.AuthenticationType);
            // A single saved id reads back as a list of one.
            Assert.Equal(new[] { "fo-team" }, Settings.Policy.FolderIds);
            Assert.Equal("shared-1", Settings.Policy.CustomSharedSecret);
        }

        [Fact]
        public void MigrationNotNeededDropsItsProgressButStaysRecorded()
        {
            Settings.Migration.Needed = true;
            Settings.Migration.Phase = MigrationPhase.Registry;
            Settings.Migration.RemoteSharedFolderName = "Shared Folders";

            // Setting the flag to false clears the phase and the folder name, but the key itself
            // stays, so DoesNeededExists is still true.
            Settings.Migration.Needed = false;

            Assert.False(Settings.Migration.Needed);
            Assert.True(Settings.Migration.DoesNeededExists);
            Assert.Equal(MigrationPhase.NotStarted, Settings.Migration.Phase);
            Assert.Null(Settings.Migration.RemoteSharedFolderName);
        }

        [Fact]
        public void WipingUserSettingsRemovesTheAccountButKeepsFoldersAndDevice()
        {
            Settings.User.IsConfigured = true;
            Settings.User.UserId = "us-1";
            Settings.User.Token = "token-1";
            Settings.Folders.RootLocation = "/home/ann/MeldaRix";
            Settings.Device.ID = "device-42";
            Assert.Equal("us-1", Settings.User.UserId);

            // Only the account's values go; the folders and the device id are kept.
            Settings.WiperUserSettings();

            Assert.False(Settings.User.IsConfigured);
            Assert.Null(Settings.User.UserId);
            Assert.Null(Settings.User.Token);
            Assert.Equal("/home/ann/MeldaRix", Settings.Folders.RootLocation);
            Assert.Equal("device-42", Settings.Device.ID);
        }

        [Fact]
        public void AppSettingsComeFromTheProgramsConfig()
        {
            Assert.Equal("meldarix.com", AppSettings.MeldaRix.DefaultTld);
            Assert.Equal(FunctionTraceLevel.General, AppSettings.User.LogLevel);
            Assert.Equal(5000, AppSettings.Options.NetworkFailureRetryInterval);
            // 104857600 bytes is 100 × 1024 × 1024.
            Assert.Equal(104857600L, AppSettings.Options.BulkDownloadMaxBatchSize);
            Assert.Equal(TimeSpan.FromSeconds(3), AppSettings.Options.SurveyPollInterval);
            Assert.Contains("desktop.ini", AppSettings.Files.ExcludedFilenames);
            // The extension list holds no empty entry.
            Assert.DoesNotContain("", AppSettings.Files.ExcludedExtensions);
        }
    }
}

/*
 * Exposes the client's stored settings as static groups of typed properties, each reading and
 * writing one named value through stores picked once, when the class is first used, by whether the
 * process runs under Mono. Most groups go through Store. File system limits use FileSystemStore,
 * proxy choices use ProxyConfigStore, and policy reads walk PolicyStores in order and stop at the
 * first store that holds the key. Keys are static fields typed by their value, either PersistKey
 * or CachedKey, and every group shares the same store fields, so two instances of a group see the
 * same values. Most reads use GetValueOrDefault with a fallback chosen per property. The
 * *Impersonate reads call GetValue directly, and PolicySettings calls DoesKeyExist before
 * GetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;
using SyncCommon.Settings.PersistStorage;
using SyncCommon.Utils;

namespace SyncCommon.Settings
{
    /// <summary>
    /// The settings of the signed-in user, by group. On Windows they are registry values under
    /// HKCU\Software\Obrotro\MeldaRix (the Win* stores); under Mono they are the preferences of
    /// the Mac client's two domains (the Mac* stores). Policy values are read-only; on Windows
    /// the machine's policy comes before the user's. A missing value reads as the type's default
    /// unless a property says otherwise.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Built once, during type initialization, so the Mono or Windows choice never changes
        /// while the process runs. The platform store and a CachedKeyValueStore are both handed to
        /// one SyncKeyValueStore, and every PersistKey and CachedKey of the groups that use Store
        /// goes through this single instance.
        /// </summary>
        private static readonly IKeyValueStore Store = new SyncKeyValueStore(
            CommonUtils.IsMono ? (IKeyValueStore)new MacPersistKeyValueStore() : new WinPersistKeyValueStore(),
            new CachedKeyValueStore());

        /// <summary>
        /// Only FileSystemSettings uses this store. Under Mono it wraps a MacPersistKeyValueStore
        /// exactly as Store does, so the two differ only on Windows, where
        /// WinFileSystemKeyValueStore takes the place of WinPersistKeyValueStore.
        /// </summary>
        private static readonly IKeyValueStore FileSystemStore = new SyncKeyValueStore(
            CommonUtils.IsMono ? (IKeyValueStore)new MacPersistKeyValueStore() : new WinFileSystemKeyValueStore(),
            new CachedKeyValueStore());

        /// <summary>
        /// Order matters here. PolicySettings takes each value from the first store in this array
        /// that has the key, so on Windows the local-machine policy wins over the user policy even
        /// when it holds false, 0 or empty text. Mono has one store, so there is nothing to rank.
        /// </summary>
        private static readonly IKeyValueStoreRetriever[] PolicyStores = CommonUtils.IsMono
            ? new IKeyValueStoreRetriever[] { new MacPersistKeyValueStore() }
            : new IKeyValueStoreRetriever[] { new WinSyncPolicyLocalMachineKeyValueStore(), new WinSyncPolicyKeyValueStore() };

        /// <summary>
        /// Null under Mono. SyncCapabilitiesSettings.Impersonated tests for null and falls back to
        /// Store, and any new reader of this field needs the same test.
        /// </summary>
        private static readonly IImpersonateKeyValueStore ImpersonateStore = CommonUtils.IsMono ? null : new WinSyncImpersonateKeyValueStore();

        /// <summary>
        /// The proxy choices get a store of their own on each platform, and ProxyConfigSettings is
        /// its only user in this class.
        /// </summary>
        private static readonly IProxyConfigKeyValueStore ProxyConfigStore = CommonUtils.IsMono
            ? (IProxyConfigKeyValueStore)new MacDefaultProxyConfigKeyValueStore()
            : new WinProxyConfigKeyValueStore();

        /// <summary>
        /// The group instances hold no state of their own. Every key is a static field and every
        /// read goes to the shared stores, so these properties only give callers a grouped entry
        /// point.
        /// </summary>
        public static UserSettings User { get; } = new UserSettings();

        public static FoldersSettings Folders { get; } = new FoldersSettings();

        public static DeviceSettings Device { get; } = new DeviceSettings();

        public static PolicySettings Policy { get; } = new PolicySettings();

        public static MigrationSettings Migration { get; } = new MigrationSettings();

        public static SyncCapabilitiesSettings SyncCapabilities { get; } = new SyncCapabilitiesSettings();

        public static FileSystemSettings FileSystem { get; } = new FileSystemSettings();

        public static ContextMenuSettings ContextMenu { get; } = new ContextMenuSettings();

        public static SurveySettings Survey { get; } = new SurveySettings();

        public static AnalyticsSettings Analytics { get; } = new AnalyticsSettings();

        public static OptionsSettings Options { get; } = new OptionsSettings();

        public static ProxyConfigSettings ProxyConfig { get; } = new ProxyConfigSettings();

        /// <summary>
        /// The login chosen per restricted zone host; the Mac client keeps none.
        /// </summary>
        public static IZoneCredentialStore Zones { get; } = CommonUtils.IsMono
            ? (IZoneCredentialStore)new MacZoneCredentialStore()
            : new ZoneCredentialStore(new WinZoneZoneKeyValueStore(), new CryptoSecureString());

        /// <summary>
        /// Removes the account of the user (after a remote wipe); folders and device stay.
        /// </summary>
        public static void WiperUserSettings()
        {
            // Each key goes through Store.RemoveKey, the CachedKey user id included. A key added
            // to UserSettings but left out of UserSettings.Keys would outlive the wipe.
            foreach (var key in UserSettings.Keys)
            {
                Store.RemoveKey(key);
            }
        }

        public class UserSettings
        {
            private static readonly PersistKey<string> AccountIdKey = new PersistKey<string>("ConfiguredAccountId");
            private static readonly PersistKey<int> AuthTypeKey = new PersistKey<int>("ConfiguredAuthType");
            private static readonly PersistKey<string> CompanyNameKey = new PersistKey<string>("ConfiguredCompanyName");
            private static readonly PersistKey<bool> IsConfiguredKey = new PersistKey<bool>("IsConfigured");
            private static readonly PersistKey<string> SubdomainKey = new PersistKey<string>("ConfiguredSubdomain");
            private static readonly PersistKey<string> TldKey = new PersistKey<string>("ConfiguredTLD");
            private static readonly PersistKey<string> TokenKey = new PersistKey<string>("Token");
            private static readonly CachedKey<string> UserIdKey = new CachedKey<string>("ConfiguredUserId");
            private static readonly PersistKey<string> UserNameKey = new PersistKey<string>("ConfiguredUserName");

            /// <summary>
            /// The list WiperUserSettings walks. It must name every key declared above; it names
            /// nine.
            /// </summary>
            internal static readonly StoreKey[] Keys =
            {
                AccountIdKey, AuthTypeKey, CompanyNameKey, IsConfiguredKey, SubdomainKey, TldKey, TokenKey, UserIdKey, UserNameKey
            };

            public string AccountId
            {
                get => Store.GetValueOrDefault(AccountIdKey, null);
                set => Store.SetValue(AccountIdKey, value);
            }

            public SfAuthenticationType AuthType
            {
                // Stored as an int. A missing value reads as 0, and the cast has no check, so any
                // stored number comes back as an SfAuthenticationType even when it names no
                // member.
                get => (SfAuthenticationType)Store.GetValueOrDefault(AuthTypeKey, 0);
                set => Store.SetValue(AuthTypeKey, (int)value);
            }

            /// <summary>
            /// Read-only in this group. There is no setter, so callers can only read whatever value
            /// another writer left.
            /// </summary>
            public string CompanyName => Store.GetValueOrDefault(CompanyNameKey, null);

            public bool IsConfigured
            {
                get => Store.GetValueOrDefault(IsConfiguredKey, false);
                set => Store.SetValue(IsConfiguredKey, value);
            }

            public string Subdomain
            {
                get => Store.GetValueOrDefault(SubdomainKey, null);
                set => Store.SetValue(SubdomainKey, value);
            }

            public string Tld
            {
                get => Store.GetValueOrDefault(TldKey, null);
                set => Store.SetValue(TldKey, value);
            }

            /// <summary>
            /// Setting null removes the token.
            /// </summary>
            public string Token
            {
                get => Store.GetValueOrDefault(TokenKey, null);
                set => Store.SetValue(TokenKey, value);
            }

            public string UserId
            {
                // Unlike the other user keys, this one is a CachedKey. WiperUserSettings still
                // removes it with the rest because it is listed in Keys.
                get => Store.GetValueOrDefault(UserIdKey, null);
                set => Store.SetValue(UserIdKey, value);
            }

            public string UserName
            {
                get => Store.GetValueOrDefault(UserNameKey, null);
                set => Store.SetValue(UserNameKey, value);
            }
        }

        /// <summary>
        /// The local folders of the account; they are read for each synced item, so they are
        /// cached.
        /// </summary>
        public class FoldersSettings
        {
            private static readonly CachedKey<string> RootLocationKey = new CachedKey<string>("SyncRootLocation");
            private static readonly CachedKey<string> PersonalKey = new CachedKey<string>("PersonalFolderRootLocation");
            private static readonly CachedKey<string> SharedKey = new CachedKey<string>("SharedFoldersRootLocation");
            private static readonly CachedKey<string> FavoritesKey = new CachedKey<string>("FavoriteFoldersRootLocation");
            private static readonly CachedKey<string> TempFolderKey = new CachedKey<string>("TempFolder");

            public string RootLocation
            {
                get => Store.GetValueOrDefault(RootLocationKey, null);
                set => Store.SetValue(RootLocationKey, value);
            }

            public string Personal
            {
                get => Store.GetValueOrDefault(PersonalKey, null);
                set => Store.SetValue(PersonalKey, value);
            }

            public string Shared
            {
                get => Store.GetValueOrDefault(SharedKey, null);
                set => Store.SetValue(SharedKey, value);
            }

            public string Favorites
            {
                get => Store.GetValueOrDefault(FavoritesKey, null);
                set => Store.SetValue(FavoritesKey, value);
            }

            public string TempFolder
            {
                get => Store.GetValueOrDefault(TempFolderKey, null);
                set => Store.SetValue(TempFolderKey, value);
            }

            /// <summary>
            /// Takes any value name, not only the five declared above. The name is wrapped in a
            /// string-typed PersistKey only so RemoveKey can find it. DeviceSettings and
            /// MigrationSettings repeat this pattern.
            /// </summary>
            public void Remove(string key)
            {
                Store.RemoveKey(new PersistKey<string>(key));
            }
        }

        public class DeviceSettings
        {
            private static readonly PersistKey<string> IdKey = new PersistKey<string>("DeviceId");
            private static readonly PersistKey<string> EnsDeviceIdKey = new PersistKey<string>("EnsDeviceId");
            /// <summary>
            /// IsRemoteWipeReady and IsRemoteWiped are separate values, each false until written.
            /// WiperUserSettings clears neither of them, because they are device keys outside
            /// UserSettings.Keys.
            /// </summary>
            private static readonly PersistKey<bool> IsRemoteWipeReadyKey = new PersistKey<bool>("IsRemoteWipeReady");
            private static readonly PersistKey<bool> IsRemoteWipedKey = new PersistKey<bool>("IsRemoteWiped");
            private static readonly PersistKey<string> WipeTokenKey = new PersistKey<string>("WipeToken");

            public string ID
            {
                get => Store.GetValueOrDefault(IdKey, null);
                set => Store.SetValue(IdKey, value);
            }

            /// <summary>
            /// The id this device sends with its API calls, so that it can tell its own changes
            /// among the notifications; made on first use and kept.
            /// </summary>
            public string EnsDeviceId
            {
                get
                {
                    var id = Store.GetValueOrDefault(EnsDeviceIdKey, null);
                    // An empty stored id counts as missing, just like null, so both get replaced.
                    if (string.IsNullOrEmpty(id))
                    {
                        // The new Guid text is written back at once, so every later read returns
                        // this same id instead of making a new one.
                        id = Guid.NewGuid().ToString();
                        Store.SetValue(EnsDeviceIdKey, id);
                    }

                    return id;
                }
            }

            public bool IsRemoteWipeReady
            {
                get => Store.GetValueOrDefault(IsRemoteWipeReadyKey, false);
                set => Store.SetValue(IsRemoteWipeReadyKey, value);
            }

            public bool IsRemoteWiped
            {
                get => Store.GetValueOrDefault(IsRemoteWipedKey, false);
                set => Store.SetValue(IsRemoteWipedKey, value);
            }

            public string WipeToken
            {
                get => Store.GetValueOrDefault(WipeTokenKey, null);
                set => Store.SetValue(WipeTokenKey, value);
            }

            public void Remove(string key)
            {
                Store.RemoveKey(new PersistKey<string>(key));
            }
        }

        /// <summary>
        /// Values set by the administrator. A flag that is not set is false, a number or text that
        /// is not set is null.
        /// </summary>
        public class PolicySettings
        {
            public enum AuthType
            {
                SamlIntegrated,
                InBrowser
            }

            /// <summary>
            /// The only policy key declared as a field. FolderIds reads it with GetValueOrDefault
            /// instead of TryGet, skipping stores whose value is null and taking the first non-null
            /// array. So an existing but null value does not block a later store, unlike the flags.
            /// </summary>
            private static readonly PersistKey<string[]> FolderIdsKey = new PersistKey<string[]>("FolderIds");

            /// <summary>
            /// Each flag builds its key from the name given here. A flag stored as false in the
            /// machine policy stays false even when the user policy sets it true.
            /// </summary>
            public bool AllowLocalSyncFolderContent => Flag("AllowLocalSyncFolderContent");

            public bool AllowPassthroughFolders => Flag("AllowPassthroughFolders");

            public bool DeletePermanently => Flag("DeletePermanently");

            public bool DetectVirtualEncryptedDisk => Flag("DetectVirtualEncryptedDisk");

            public bool DisableMigration => Flag("DisableMigration");

            public bool EnforceLocalSyncFolder => Flag("EnforceLocalSyncFolder");

            public bool IgnoreDriveTypeCheck => Flag("IgnoreDriveTypeCheck");

            public bool PersistFileTimestamp => Flag("PersistFileTimestamp");

            public bool PreventSelectiveSync => Flag("PreventSelectiveSync");

            public bool ValidateRenamePaths => Flag("ValidateRenamePaths");

            /// <summary>
            /// A number is null when no policy store holds the key, so an administrator's stored 0
            /// can be told apart from a value that was never set.
            /// </summary>
            public int? AutoUpdateCheckIntervalHours => Number("AutoUpdateCheckIntervalHours");

            /// <summary>
            /// An int?, not a flag, so the administrator's stored number is passed on as it is
            /// rather than reduced to true or false.
            /// </summary>
            public int? EnableAutoUpdate => Number("EnableAutoUpdate");

            public int? MaxConcurrentTransfersOverride => Number("MaxConcurrentTransfersOverride");

            public int? MaxSyncWorkers => Number("MaxSyncWorkers");

            /// <summary>
            /// The stored value name differs from the property name: the value read is
            /// CustomSharedKey.
            /// </summary>
            public string CustomSharedSecret => Text("CustomSharedKey");

            public string LogPath => Text("LogPath");

            public string SamlProvider => Text("SamlProvider");

            public string SyncAccount => Text("SyncAccount");

            /// <summary>
            /// The name of an AuthType; null when not set or not a known name.
            /// </summary>
            public AuthType? AuthenticationType => Choice<AuthType>("AuthenticationType");

            public MeldaRixFolderNameBubbleFormat? BubbleFolderNameFormat => Choice<MeldaRixFolderNameBubbleFormat>("BubbleFolderNameFormat");

            /// <summary>
            /// The shared folders every user must sync; null when not set.
            /// </summary>
            public List<string> FolderIds => PolicyStores.Select(s => s.GetValueOrDefault(FolderIdsKey, null)).FirstOrDefault(ids => ids != null)?.ToList();

            /// <summary>
            /// Walks PolicyStores in array order and returns the value of the first store whose
            /// DoesKeyExist is true, without looking at that value. So a store that has the key
            /// decides the result even when its value is false, 0 or empty. When no store has it,
            /// value is default(T) and the result is false.
            /// </summary>
            private static bool TryGet<T>(string name, out T value)
            {
                var key = new PersistKey<T>(name);
                foreach (var store in PolicyStores)
                {
                    if (store.DoesKeyExist(key))
                    {
                        value = store.GetValue(key);
                        return true;
                    }
                }

                value = default(T);
                return false;
            }

            private static bool Flag(string name)
            {
                // Example: with DeletePermanently false in the machine policy and true in the user
                // policy, the result is false, because TryGet stops at the machine store. With
                // only the user store holding true, the result is true.
                return TryGet(name, out bool value) && value;
            }

            private static int? Number(string name)
            {
                // Example: a stored 0 gives 0, while a key found in no store gives null instead of
                // 0.
                return TryGet(name, out int value) ? value : (int?)null;
            }

            private static string Text(string name)
            {
                // The bool result is not needed here, because TryGet leaves value as
                // default(string), which is null, when no store has the key.
                TryGet(name, out string value);
                return value;
            }

            private static T? Choice<T>(string name) where T : struct
            {
                // Parsing ignores case, so inbrowser and INBROWSER both give AuthType.InBrowser. A
                // missing key gives null text, TryParse then returns false, and the result is
                // null.
                return Enum.TryParse(Text(name), true, out T value) ? value : (T?)null;
            }
        }

        public class MigrationSettings
        {
            private static readonly PersistKey<bool> NeededKey = new PersistKey<bool>("MigrationNeeded");
            private static readonly PersistKey<int> PhaseKey = new PersistKey<int>("MigrationPhase");
            private static readonly PersistKey<string> LocalPersonalFolderNameKey = new PersistKey<string>("MigrationLocalPersonalFolderName");
            private static readonly PersistKey<string> LocalSharedFolderNameKey = new PersistKey<string>("MigrationLocalSharedFolderName");
            private static readonly PersistKey<string> LocalFavoritesFolderNameKey = new PersistKey<string>("MigrationLocalFavoritesFolderName");
            private static readonly PersistKey<string> RemotePersonalFolderNameKey = new PersistKey<string>("MigrationRemotePersonalFolderName");
            private static readonly PersistKey<string> RemoteSharedFolderNameKey = new PersistKey<string>("MigrationRemoteSharedFolderName");
            private static readonly PersistKey<string> RemoteFavoritesFolderNameKey = new PersistKey<string>("MigrationRemoteFavoritesFolderName");

            /// <summary>
            /// Everything a migration in progress leaves behind, so that setting Needed to false
            /// can clear it. NeededKey itself is not in this list, which is why it survives that
            /// clearing.
            /// </summary>
            private static readonly StoreKey[] ProgressKeys =
            {
                PhaseKey, LocalPersonalFolderNameKey, LocalSharedFolderNameKey, LocalFavoritesFolderNameKey,
                RemotePersonalFolderNameKey, RemoteSharedFolderNameKey, RemoteFavoritesFolderNameKey
            };

            /// <summary>
            /// Setting false also removes the phase and the folder names of the migration; the
            /// value itself stays, so DoesNeededExists is true from then on.
            /// </summary>
            public bool Needed
            {
                get => Store.GetValueOrDefault(NeededKey, false);
                set
                {
                    // The flag is written before the progress keys are removed. Example: after
                    // Needed is set to false, Phase reads NotStarted, because its key is gone and
                    // 0 is the fallback, and every folder name reads null.
                    Store.SetValue(NeededKey, value);
                    if (!value)
                    {
                        foreach (var key in ProgressKeys)
                        {
                            Store.RemoveKey(key);
                        }
                    }
                }
            }

            /// <summary>
            /// Tells a stored false apart from a value that was never written; the Needed getter
            /// cannot, because both read as false.
            /// </summary>
            public bool DoesNeededExists => Store.DoesKeyExist(NeededKey);

            public MigrationPhase Phase
            {
                // Stored as its int value, and a missing key gives 0, which is NotStarted. As with
                // the user's AuthType, any other stored number is cast without a range check.
                get => (MigrationPhase)Store.GetValueOrDefault(PhaseKey, (int)MigrationPhase.NotStarted);
                set => Store.SetValue(PhaseKey, (int)value);
            }

            public string LocalPersonalFolderName
            {
                get => Store.GetValueOrDefault(LocalPersonalFolderNameKey, null);
                set => Store.SetValue(LocalPersonalFolderNameKey, value);
            }

            public string LocalSharedFolderName
            {
                get => Store.GetValueOrDefault(LocalSharedFolderNameKey, null);
                set => Store.SetValue(LocalSharedFolderNameKey, value);
            }

            public string LocalFavoritesFolderName
            {
                get => Store.GetValueOrDefault(LocalFavoritesFolderNameKey, null);
                set => Store.SetValue(LocalFavoritesFolderNameKey, value);
            }

            public string RemotePersonalFolderName
            {
                get => Store.GetValueOrDefault(RemotePersonalFolderNameKey, null);
                set => Store.SetValue(RemotePersonalFolderNameKey, value);
            }

            public string RemoteSharedFolderName
            {
                get => Store.GetValueOrDefault(RemoteSharedFolderNameKey, null);
                set => Store.SetValue(RemoteSharedFolderNameKey, value);
            }

            public string RemoteFavoritesFolderName
            {
                get => Store.GetValueOrDefault(RemoteFavoritesFolderNameKey, null);
                set => Store.SetValue(RemoteFavoritesFolderNameKey, value);
            }

            public void Remove(string key)
            {
                Store.RemoveKey(new PersistKey<string>(key));
            }
        }

        /// <summary>
        /// What the account may do, as last fetched from the service. The *Impersonate reads are
        /// for a service impersonating the user; a missing flag there throws KeyNotFoundException.
        /// </summary>
        public class SyncCapabilitiesSettings
        {
            private static readonly PersistKey<string> CanaryMaxVersionKey = new PersistKey<string>("CanaryMaxVersion");
            /// <summary>
            /// Same value name as the policy's EnableAutoUpdate number, but this one is read from
            /// Store as a bool, not from PolicyStores.
            /// </summary>
            private static readonly PersistKey<bool> EnableAutoUpdateKey = new PersistKey<bool>("EnableAutoUpdate");
            private static readonly PersistKey<bool> EnableFileLockingKey = new PersistKey<bool>("EnableFileLocking");
            private static readonly PersistKey<bool> EnableSyncKey = new PersistKey<bool>("EnableSync");
            private static readonly PersistKey<int> RemoteChangePollIntervalKey = new PersistKey<int>("RemoteChangePollInterval");
            private static readonly PersistKey<bool> RequireLoginOnDownloadKey = new PersistKey<bool>("RequireLoginOnDownload");

            public string CanaryMaxVersion
            {
                get => Store.GetValueOrDefault(CanaryMaxVersionKey, null);
                set => Store.SetValue(CanaryMaxVersionKey, value);
            }

            public string CanaryMaxVersionImpersonate => Impersonated(CanaryMaxVersionKey);

            public bool EnableAutoUpdate
            {
                get => Store.GetValueOrDefault(EnableAutoUpdateKey, false);
                set => Store.SetValue(EnableAutoUpdateKey, value);
            }

            public bool EnableAutoUpdateImpersonate => Impersonated(EnableAutoUpdateKey);

            public bool EnableFileLocking
            {
                get => Store.GetValueOrDefault(EnableFileLockingKey, false);
                set => Store.SetValue(EnableFileLockingKey, value);
            }

            /// <summary>
            /// True until the service has said otherwise.
            /// </summary>
            public bool EnableSync
            {
                // The only getter in this group whose fallback is true. Every other flag here
                // falls back to false.
                get => Store.GetValueOrDefault(EnableSyncKey, true);
                set => Store.SetValue(EnableSyncKey, value);
            }

            /// <summary>
            /// Kept in whole seconds.
            /// </summary>
            public TimeSpan RemoteChangePollInterval
            {
                // A missing value gives TimeSpan.Zero, not some default polling interval.
                get => TimeSpan.FromSeconds(Store.GetValueOrDefault(RemoteChangePollIntervalKey, 0));
                // The cast drops the fraction. Example: 90.7 seconds is stored as 90 and reads
                // back as exactly 90 seconds.
                set => Store.SetValue(RemoteChangePollIntervalKey, (int)value.TotalSeconds);
            }

            public bool RequireLoginOnDownload
            {
                get => Store.GetValueOrDefault(RequireLoginOnDownloadKey, false);
                set => Store.SetValue(RequireLoginOnDownloadKey, value);
            }

            private static T Impersonated<T>(StoreKey<T> key)
            {
                // There is no fallback value here, unlike the getters above. With ImpersonateStore
                // present, the read goes through GetValueImpersonate. Under Mono, where
                // ImpersonateStore is null, it is a plain Store.GetValue.
                return ImpersonateStore != null ? ImpersonateStore.GetValueImpersonate(key) : Store.GetValue(key);
            }
        }

        /// <summary>
        /// Path length limits; MaxFolderLength is 0 until it has been measured.
        /// </summary>
        public class FileSystemSettings
        {
            /// <summary>
            /// Used only when no MaxPathLength value is stored.
            /// </summary>
            private const int DefaultMaxPathLength = 260;

            private static readonly CachedKey<int> MaxFolderLengthKey = new CachedKey<int>("MaxFolderLength");
            private static readonly CachedKey<bool> MaxFolderLengthChangedKey = new CachedKey<bool>("MaxFolderLengthChanged");
            private static readonly CachedKey<int> MaxPathLengthKey = new CachedKey<int>("MaxPathLength");

            public int MaxFolderLength
            {
                // Read through FileSystemStore, not Store, like every key in this group. On
                // Windows the two are different persistent stores, so reading one of these keys
                // through Store would miss what was written here.
                get => FileSystemStore.GetValueOrDefault(MaxFolderLengthKey, 0);
                set => FileSystemStore.SetValue(MaxFolderLengthKey, value);
            }

            public bool MaxFolderLengthChanged
            {
                get => FileSystemStore.GetValueOrDefault(MaxFolderLengthChangedKey, false);
                set => FileSystemStore.SetValue(MaxFolderLengthChangedKey, value);
            }

            /// <summary>
            /// Read-only in this group. Nothing here writes MaxPathLength, so it reads 260 until
            /// another writer stores a value.
            /// </summary>
            public int MaxPathLength => FileSystemStore.GetValueOrDefault(MaxPathLengthKey, DefaultMaxPathLength);
        }

        public class ContextMenuSettings
        {
            private static readonly PersistKey<string> DownloadExpirationKey = new PersistKey<string>("DownloadExpiration");
            private static readonly PersistKey<bool> LinkToLatestVersionOfFileKey = new PersistKey<bool>("LinkToLatestVersionOfFile");

            public string DownloadExpiration
            {
                get => Store.GetValueOrDefault(DownloadExpirationKey, null);
                set => Store.SetValue(DownloadExpirationKey, value);
            }

            public bool LinkToLatestVersionOfFile
            {
                get => Store.GetValueOrDefault(LinkToLatestVersionOfFileKey, false);
                set => Store.SetValue(LinkToLatestVersionOfFileKey, value);
            }

            /// <summary>
            /// Lets callers tell an unset value from a stored false, which
            /// LinkToLatestVersionOfFile alone cannot do.
            /// </summary>
            public bool DoesLinkToLatestVersionOfFileExists => Store.DoesKeyExist(LinkToLatestVersionOfFileKey);
        }

        /// <summary>
        /// The user's answers to the satisfaction survey; null until first saved.
        /// </summary>
        public class SurveySettings
        {
            private static readonly PersistKey<string> LastTakenKey = new PersistKey<string>("NpsLastTaken");
            private static readonly PersistKey<bool> OptOutKey = new PersistKey<bool>("NpsOptOut");

            public DateTime? LastTaken
            {
                get
                {
                    var text = Store.GetValueOrDefault(LastTakenKey, null);
                    // Empty text counts as unset, like a missing key. The setter writes the
                    // round-trip o format, and RoundtripKind restores the Kind it recorded (UTC,
                    // local or unspecified). Text that does not parse makes DateTime.Parse throw
                    // FormatException.
                    return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                // Setting null hands null text to SetValue instead of calling RemoveKey, unlike
                // OptOut below.
                set => Store.SetValue(LastTakenKey, value?.ToString("o", CultureInfo.InvariantCulture));
            }

            public bool? OptOut
            {
                // Three states: null when no value was ever stored, otherwise the stored bool. The
                // false fallback matters only if the key vanishes between the two calls.
                get => Store.DoesKeyExist(OptOutKey) ? Store.GetValueOrDefault(OptOutKey, false) : (bool?)null;
                set
                {
                    if (value.HasValue)
                    {
                        Store.SetValue(OptOutKey, value.Value);
                    }
                    else
                    {
                        // Setting null removes the key instead of storing false, so the getter
                        // returns null again.
                        Store.RemoveKey(OptOutKey);
                    }
                }
            }
        }

        public class AnalyticsSettings
        {
            private static readonly PersistKey<string> ClientIdKey = new PersistKey<string>("AnalyticsClientID");

            public string ClientId
            {
                get => Store.GetValueOrDefault(ClientIdKey, null);
                set => Store.SetValue(ClientIdKey, value);
            }
        }

        public class OptionsSettings
        {
            private static readonly PersistKey<string> DomainForExchangeKey = new PersistKey<string>("DomainForExchange");

            /// <summary>
            /// The cloud's domain when it is not the default one.
            /// </summary>
            public string DomainForExchange => Store.GetValueOrDefault(DomainForExchangeKey, null);
        }

        public class ProxyConfigSettings
        {
            private static readonly PersistKey<bool> UseIESettingsKey = new PersistKey<bool>("UseIESettings");

            /// <summary>
            /// The stored choice whether to use the system's proxy settings, or useIESettings when
            /// none is stored.
            /// </summary>
            public bool UseIESettings(bool useIESettings)
            {
                // The caller supplies the fallback, so for a user who never saved a choice, the
                // default is decided at each call site, not here.
                return ProxyConfigStore.GetValueOrDefault(UseIESettingsKey, useIESettings);
            }

            private static readonly PersistKey<bool> UseProxyServerKey = new PersistKey<bool>("UseProxyServer");
            private static readonly PersistKey<string> ProxyServerUrlKey = new PersistKey<string>("ProxyServerUrl");
            private static readonly PersistKey<bool> LocalAddressBypassKey = new PersistKey<bool>("LocalAddressBypass");
            private static readonly PersistKey<bool> UseCurrentLoggedInUserKey = new PersistKey<bool>("UseCurrentLoggedInUser");

            /// <summary>
            /// The user's choice in the proxy settings dialog.
            /// </summary>
            public void SetUseIESettings(bool useIESettings)
            {
                // Once written, this stored value takes precedence over whatever fallback later
                // callers pass to UseIESettings.
                ProxyConfigStore.SetValue(UseIESettingsKey, useIESettings);
            }

            public bool UseProxyServer
            {
                get => ProxyConfigStore.GetValueOrDefault(UseProxyServerKey, false);
                set => ProxyConfigStore.SetValue(UseProxyServerKey, value);
            }

            public string ProxyServerAddress
            {
                get => ProxyConfigStore.GetValueOrDefault(ProxyServerUrlKey, null);
                set => ProxyConfigStore.SetValue(ProxyServerUrlKey, value);
            }

            public bool BypassProxyOnLocalAddresses
            {
                get => ProxyConfigStore.GetValueOrDefault(LocalAddressBypassKey, false);
                set => ProxyConfigStore.SetValue(LocalAddressBypassKey, value);
            }

            public bool UseCurrentUser
            {
                get => ProxyConfigStore.GetValueOrDefault(UseCurrentLoggedInUserKey, false);
                set => ProxyConfigStore.SetValue(UseCurrentLoggedInUserKey, value);
            }
        }
    }
}

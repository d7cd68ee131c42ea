// Stand-in for the maker's cloud SDK: the models of the API, with the members this tree uses.
using System;
using System.Collections.Generic;

namespace MeldaRix.Api.Client.Models
{
    /// <summary>
    /// The client applications the API knows.
    /// </summary>
    public enum AppCodes
    {
        GarsaVan,
        GarsaVanForMac
    }

    public class ODataObject
    {
        public string Id { get; set; }
        public Uri url { get; set; }
    }

    public class ODataFeed<T>
    {
        public IEnumerable<T> Feed { get; set; }
    }

    public class Item : ODataObject
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string StreamID { get; set; }
        public string CreatorFirstName { get; set; }
        public string CreatorLastName { get; set; }
        public string CreatorNameShort { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? ProgenyEditDate { get; set; }
        public DateTime? ClientCreatedDate { get; set; }
        public DateTime? ClientModifiedDate { get; set; }
        public Item Parent { get; set; }
        public Principal Creator { get; set; }
        public Zone Zone { get; set; }
    }

    public class File : Item
    {
        public string Hash { get; set; }
        public string FilePath { get; set; }
        public User LockedBy { get; set; }
        public ItemInfo Info { get; set; }
        public FileLock FileLockInfo { get; set; }
    }

    public class Folder : Item
    {
        public int? FileCount { get; set; }
        public bool? HasRemoteChildren { get; set; }
        public ItemInfo Info { get; set; }
    }

    public class Note : Item
    {
    }

    public class Link : Item
    {
    }

    public class ItemInfo
    {
        public bool? CanDownload { get; set; }
        public bool? CanDeleteCurrentItem { get; set; }
        public bool? CanUpload { get; set; }
        public bool? CanView { get; set; }
        public bool? IsVersioningEnabled { get; set; }
    }

    public class Principal : ODataObject
    {
        public string Username { get; set; }
    }

    public class User : Principal
    {
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public IEnumerable<UserRole> Roles { get; set; }
        public Folder HomeFolder { get; set; }
        public Account Account { get; set; }
    }

    public class AccountUser : User
    {
        public bool? IsAdministrator { get; set; }
    }

    public enum UserRole
    {
        Employee,
        Client
    }

    public class Account : ODataObject
    {
        public string CompanyName { get; set; }
        public string PlanName { get; set; }
    }

    public class Session : ODataObject
    {
        public Principal Principal { get; set; }
    }

    public class Zone : ODataObject
    {
        public string Name { get; set; }
        public ZoneType? ZoneType { get; set; }
        public ZoneService? ZoneServices { get; set; }
        public string Version { get; set; }
    }

    public enum ZoneType
    {
        MeldaRixWithTransferMeldaRix,
        StorageCenterWithUploadDisabled,
        ExpeditedTransfer,
        ExpeditedTransferStage
    }

    [Flags]
    public enum ZoneService
    {
        Storage = 1
    }

    public class Capability : ODataObject
    {
        public SafeEnum<CapabilityName> Name { get; set; }
    }

    public enum CapabilityName
    {
        DownloadZipSpecifyZkAddress
    }

    public class ClientCapability
    {
    }

    public class FileLock : ODataObject
    {
        public string LockId { get; set; }
        public SafeEnum<LockType> LockType { get; set; }
        public Principal Owner { get; set; }
        public int? ExpirationTimeInMinutes { get; set; }
    }

    public enum LockType
    {
        Exclusive
    }

    public class Share : ODataObject
    {
        public SafeEnum<ShareType> ShareType { get; set; }
        public string Title { get; set; }
        public bool RequireLogin { get; set; }
        public bool RequireUserInfo { get; set; }
        public IEnumerable<Item> Items { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int MaxDownloads { get; set; }
        public bool UsesStreamIDs { get; set; }
    }

    public enum ShareType
    {
        Send
    }

    /// <summary>
    /// What the account allows its Sync clients.
    /// </summary>
    public class AccountPreferences
    {
        public bool? EnableSync { get; set; }
        public bool? EnableFileLocking { get; set; }
        public bool? EnableAutoUpdate { get; set; }
        public string CanaryMaxVersion { get; set; }
        public string MacCanaryMaxVersion { get; set; }
        public int? ConcurrentTransferLimit { get; set; }
        public bool? RequireLoginOnDownload { get; set; }
    }

    public class PowerTools : ODataObject
    {
        public string SyncOverrideKey { get; set; }
    }

    public enum SFTool
    {
        Sync
    }

    public class Device : ODataObject
    {
        public SFTool Tool { get; set; }
        public string ToolRaw { get; set; }
        public string ToolVersion { get; set; }
        public bool IsRemoteWipeReady { get; set; }
    }

    public class DeviceUser : ODataObject
    {
        public SFTool DeviceType { get; set; }
        public string FriendlyName { get; set; }
        public Device Device { get; set; }
    }

    public class DeviceStatus : ODataObject
    {
        public IEnumerable<DeviceUserWipe> UsersToWipe { get; set; }
    }

    public class DeviceUserWipe : ODataObject
    {
        public string WipeToken { get; set; }
        public string Success { get; set; }
    }

    public class DeviceWipeReport
    {
        public List<DeviceLogEntry> Logs { get; set; }
        public List<DeviceUserWipe> WipeResults { get; set; }
    }

    public class DeviceLogEntry
    {
    }

    public class EnsSubscriberConfiguration
    {
        public TimeSpan RecommendedPollingSyncInterval { get; set; }
        public int FailSafePollingCount { get; set; }
    }

    public class EnsSubscriptionToken : ODataObject
    {
        public string EntityId { get; set; }
    }

    public class EnsSubscriptionRequest
    {
    }

    [Flags]
    public enum EnsEventType
    {
        ItemCreated = 1,
        ItemRenamed = 2,
        ItemMoved = 4
    }

    public class OutlookInformation
    {
        public LinkExpiration LinkExpiration { get; set; }
    }

    public class LinkExpiration
    {
        public string Value { get; set; }
        public bool Locked { get; set; }
    }

    public class RequireWebPopResult
    {
        public bool RequireWebPop { get; set; }
    }

    public class SSOInfo
    {
        public string ApiControlPlane { get; set; }
        public string AppControlPlane { get; set; }
        public IEnumerable<SSOInfoEntry> Info { get; set; }
    }

    public class SSOInfoEntry
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Redirection : ODataObject
    {
        public Uri Uri { get; set; }
        public bool Available { get; set; }
    }

    public class DownloadSpecification
    {
        public Uri DownloadUrl { get; set; }
    }

    /// <summary>
    /// Where the parts of one upload go.
    /// </summary>
    public class UploadSpecification
    {
        public Uri ChunkUri { get; set; }
    }

    public class UploadRequestParams
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public UploadMethod Method { get; set; }
        public bool Raw { get; set; }
        public DateTime? ClientCreatedDate { get; set; }
        public DateTime? ClientModifiedDate { get; set; }
    }

    public enum UploadMethod
    {
        SingleChunk,
        Streams,
        Threaded
    }

    public enum ExceptionReason
    {
        AccountMaintenance
    }

    public interface ISafeEnum
    {
        object Object { get; set; }
        string Value { get; set; }
    }

    /// <summary>
    /// An enum value that also keeps a name the enum does not know.
    /// </summary>
    public class SafeEnum<T> : ISafeEnum where T : struct
    {
        public T? Enum { get; private set; }

        public string Value
        {
            get { return Enum?.ToString() ?? _value; }
            set
            {
                T parsed;
                _value = value;
                Enum = System.Enum.TryParse(value, true, out parsed) ? parsed : (T?)null;
            }
        }

        public object Object
        {
            get { return Enum; }
            set { Enum = value == null ? (T?)null : (T)System.Enum.ToObject(typeof(T), value); }
        }

        private string _value;

        public static implicit operator SafeEnum<T>(T value)
        {
            return new SafeEnum<T> { Enum = value };
        }
    }
}

// Part of the cloud SDK stand-in: the index of the local cloud store (index.json in the store
// folder). File contents are kept beside it, one file per item version, under files/.
using System;
using System.Collections.Generic;

namespace MeldaRix.Api.Client.LocalCloud
{
    internal class CloudIndex
    {
        public AccountRecord Account { get; set; }
        public List<ItemRecord> Items { get; set; } = new List<ItemRecord>();
        public List<TokenRecord> Tokens { get; set; } = new List<TokenRecord>();
        public List<GrantRecord> Grants { get; set; } = new List<GrantRecord>();
        public List<SessionRecord> Sessions { get; set; } = new List<SessionRecord>();
        public List<DeviceRecord> Devices { get; set; } = new List<DeviceRecord>();
        public List<LockRecord> Locks { get; set; } = new List<LockRecord>();
        public List<ShareRecord> Shares { get; set; } = new List<ShareRecord>();
        public List<JournalEntry> Journal { get; set; } = new List<JournalEntry>();
    }

    /// <summary>
    /// The account and its user, as account.json sets them up (see CloudStore).
    /// </summary>
    public class AccountRecord
    {
        public string Id { get; set; }
        public string Subdomain { get; set; }
        public string ControlPlane { get; set; } = "meldarix.test";
        public string CompanyName { get; set; }
        public string PlanName { get; set; } = "Business";
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsAdministrator { get; set; }
        public string HomeFolderId { get; set; }
        /// <summary>
        /// The account's other users (Id is given on set-up when missing).
        /// </summary>
        public List<UserRecord> OtherUsers { get; set; } = new List<UserRecord>();
        public bool RequireWebPop { get; set; }
        public string SyncOverrideKey { get; set; }
        public string OutlookLinkExpiration { get; set; }
        public List<string> Capabilities { get; set; } = new List<string>();
        public bool EnableSync { get; set; } = true;
        public bool EnableFileLocking { get; set; } = true;
        public bool EnableAutoUpdate { get; set; } = true;
        public string CanaryMaxVersion { get; set; }
        public string MacCanaryMaxVersion { get; set; }
        public int? ConcurrentTransferLimit { get; set; }
        public bool RequireLoginOnDownload { get; set; }
        public bool FileVersioning { get; set; } = true;
        public int TokenLifetimeMinutes { get; set; } = 480;
        public int EnsPollingIntervalSeconds { get; set; } = 30;
        public int EnsFailSafePollingCount { get; set; } = 4;
        public List<string> FavoriteFolderIds { get; set; } = new List<string>();
        public List<RestrictedZoneRecord> RestrictedZones { get; set; } = new List<RestrictedZoneRecord>();
        public string NpsSurveyUrl { get; set; }
        public string NpsSurveyTaken { get; set; }
        public bool NpsOptOut { get; set; }
    }

    /// <summary>
    /// A restricted zone: the account keeps the folder's content on a server of its own, reached
    /// through that server's proxy (Host), which asks each request to sign in as this user.
    /// </summary>
    public class RestrictedZoneRecord
    {
        public string Host { get; set; }
        public string FolderId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class UserRecord
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    internal class ItemRecord
    {
        public string Id { get; set; }
        public bool IsFolder { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string StreamId { get; set; }
        public bool IsCurrent { get; set; } = true;
        public bool IsDeleted { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ProgenyEditDate { get; set; }
        public DateTime? ClientCreatedDate { get; set; }
        public DateTime? ClientModifiedDate { get; set; }

        /// <summary>
        /// The user who made the item: null for the account's own user.
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// The users a folder is shared with (the account's own user by its id).
        /// </summary>
        public List<string> SharedWith { get; set; }
    }

    internal class TokenRecord
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// An authorization code or a SAML assertion not yet exchanged for a token.
    /// </summary>
    internal class GrantRecord
    {
        public string Grant { get; set; }
        public bool IsSamlAssertion { get; set; }
        public string UserId { get; set; }
    }

    internal class SessionRecord
    {
        public string AuthId { get; set; }
        public DateTime Created { get; set; }
        public string UserId { get; set; }
    }

    public class DeviceRecord
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public string ToolVersion { get; set; }
        public string WipeToken { get; set; }
        public DateTime? WipeDone { get; set; }
    }

    internal class LockRecord
    {
        public string StreamId { get; set; }
        public string LockId { get; set; }
        public int ExpirationTimeInMinutes { get; set; }
        public string OwnerId { get; set; }
    }

    internal class ShareRecord
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<string> ItemIds { get; set; }
        public DateTime ExpirationDate { get; set; }
    }

    /// <summary>
    /// One change to the items, with the device that made it (X-SFAPI-DeviceId).
    /// </summary>
    internal class JournalEntry
    {
        public long Sequence { get; set; }
        public DateTime Time { get; set; }
        public string EventType { get; set; }
        public string ItemId { get; set; }
        public string ParentId { get; set; }
        public string DeviceId { get; set; }
    }

    internal class ChangeNotice
    {
        public JournalEntry Entry { get; set; }
        public List<string> Folders { get; } = new List<string>();
        public string Path { get; set; }
    }
}

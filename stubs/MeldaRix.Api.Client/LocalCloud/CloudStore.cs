// Part of the cloud SDK stand-in: the local cloud store that answers every query in-process.
//
// The store is a folder: $MELDARIX_CLOUD, else ~/.meldarix-cloud. To set one up, write
// account.json there, e.g. {"Subdomain":"acme","UserName":"ann@acme.test","CompanyName":"Acme"}
// (fields of AccountRecord; ControlPlane defaults to "meldarix.test"), or call CloudStore.Create.
// The store then holds that account, its user and the user's home folder, and the account's other
// users (OtherUsers); the sign-in stand-in (IssueToken) approves that account's users. Programs that share the folder see each other's changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Client.Survey;
using Newtonsoft.Json;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Api.Client.LocalCloud
{
    public partial class CloudStore
    {
        public const string FolderVariable = "MELDARIX_CLOUD";

        private static readonly object ProcessLock = new object();
        private static readonly string[] HomeAliases = { "home", "root", "myfolders" };

        /// <summary>
        /// The folders above the user's own: the top of the tree, which holds the home folder and
        /// the two below, the folders that other users share with the user, and the user's
        /// favourite folders.
        /// </summary>
        private const string TopFolderId = "top";
        private const string SharedFolderId = "allshared";
        private const string FavoritesFolderId = "favorites";

        private CloudStore(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        private string IndexFile => Path.Combine(Folder, "index.json");

        private string FilesFolder => Path.Combine(Folder, "files");

        public static string DefaultFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(FolderVariable);
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".meldarix-cloud")
                    : folder;
            }
        }

        /// <summary>
        /// The store in folder (default: DefaultFolder), set up from its account.json on first use.
        /// </summary>
        public static CloudStore Open(string folder = null)
        {
            var store = new CloudStore(folder ?? DefaultFolder);
            var accountFile = Path.Combine(store.Folder, "account.json");
            if (!System.IO.File.Exists(store.IndexFile) && System.IO.File.Exists(accountFile))
            {
                store.SetUp(JsonConvert.DeserializeObject<AccountRecord>(System.IO.File.ReadAllText(accountFile)));
            }

            return store;
        }

        /// <summary>
        /// Makes a new store in folder holding this account, its user and the user's home folder.
        /// </summary>
        public static CloudStore Create(string folder, AccountRecord account)
        {
            var store = new CloudStore(folder);
            store.SetUp(account);
            return store;
        }

        private void SetUp(AccountRecord account)
        {
            Directory.CreateDirectory(FilesFolder);
            account.Id = account.Id ?? NewId("a");
            account.UserId = account.UserId ?? NewId("us");
            account.OtherUsers.ForEach(user => user.Id = user.Id ?? NewId("us"));
            account.CompanyName = account.CompanyName ?? account.Subdomain;
            var now = DateTime.UtcNow;
            var home = new ItemRecord
            {
                Id = account.HomeFolderId ?? NewId("foh"),
                IsFolder = true,
                Name = "Personal Folders",
                FileName = "Personal Folders",
                CreationDate = now,
                ProgenyEditDate = now
            };
            account.HomeFolderId = home.Id;
            Access(index =>
            {
                // Another program sharing the folder may have set the account up first.
                if (index.Account == null)
                {
                    index.Account = account;
                    index.Items.Add(home);
                }

                return true;
            }, setUp: true);
        }

        public AccountRecord Account => Read(index => index.Account);

        /// <summary>
        /// The sign-in stand-in: a new token for the store's user when subdomain is its account's,
        /// or for another user of the account by user name.
        /// </summary>
        public OAuthToken IssueToken(string subdomain, string userName = null)
        {
            return Access(index => NewToken(index, SignIn(index, subdomain, userName)));
        }

        /// <summary>
        /// What the sign-in pages give when the user signs in to the store's account (or another
        /// user of it, by user name): a code that one token request exchanges.
        /// </summary>
        public OAuthAuthorizationCode IssueAuthorizationCode(string subdomain, string userName = null)
        {
            return Access(index => new OAuthAuthorizationCode
            {
                Code = NewGrant(index, SignIn(index, subdomain, userName), false),
                Subdomain = index.Account.Subdomain,
                ApplicationControlPlane = index.Account.ControlPlane
            });
        }

        /// <summary>
        /// What the account's identity provider gives when the user signs in with integrated
        /// SAML: an assertion that one token request exchanges.
        /// </summary>
        public string IssueSamlAssertion(string subdomain, string userName = null)
        {
            return Access(index => NewGrant(index, SignIn(index, subdomain, userName), true));
        }

        /// <summary>
        /// The user id (null for the account's own user) of a sign-in to the store's account.
        /// </summary>
        private static string SignIn(CloudIndex index, string subdomain, string userName)
        {
            if (!string.Equals(subdomain, index.Account.Subdomain, StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Unknown account: " + subdomain);
            }

            var user = index.Account.OtherUsers.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (userName != null && user == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Unknown user: " + userName);
            }

            return user?.Id;
        }

        private static string NewGrant(CloudIndex index, string userId, bool saml)
        {
            var grant = new GrantRecord { Grant = NewId(saml ? "sa" : "cd"), UserId = userId, IsSamlAssertion = saml };
            index.Grants.Add(grant);
            return grant.Grant;
        }

        /// <summary>
        /// A token for a code or an assertion the store issued, each good for one exchange.
        /// </summary>
        internal OAuthToken ExchangeGrant(string grant, bool saml)
        {
            return Access(index =>
            {
                var record = index.Grants.FirstOrDefault(g => g.Grant == grant && g.IsSamlAssertion == saml);
                if (record == null)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "invalid_grant");
                }

                index.Grants.Remove(record);
                return NewToken(index, record.UserId);
            });
        }

        /// <summary>
        /// Changes the account's settings, as its administrator does on the web site.
        /// </summary>
        public void ChangeAccount(Action<AccountRecord> change)
        {
            Access(index =>
            {
                change(index.Account);
                return true;
            });
        }

        /// <summary>
        /// A folder that another user of the account makes at the top of their tree and shares
        /// with the account's user; it is listed in the user's shared folders.
        /// </summary>
        public string CreateSharedFolder(string ownerUserName, string name)
        {
            return Access(index =>
            {
                var owner = index.Account.OtherUsers.First(u => string.Equals(u.UserName, ownerUserName, StringComparison.OrdinalIgnoreCase));
                var now = DateTime.UtcNow;
                var folder = new ItemRecord
                {
                    Id = NewId("fo"), IsFolder = true, Name = name, FileName = name, CreationDate = now, ProgenyEditDate = now,
                    OwnerId = owner.Id, SharedWith = new List<string> { index.Account.UserId }
                };
                index.Items.Add(folder);
                return folder.Id;
            });
        }

        /// <summary>
        /// The folder's owner stops sharing it with the account's user.
        /// </summary>
        public void Unshare(string folderId)
        {
            Access(index => FindItem(index, folderId).SharedWith.Remove(index.Account.UserId));
        }

        /// <summary>
        /// Asks the store's account for a remote wipe of this device.
        /// </summary>
        public void RequestWipe(string deviceId)
        {
            Access(index => FindDevice(index, deviceId).WipeToken = NewId("wt"));
        }

        internal void CheckOAuthClient(string clientId, string clientSecret, Uri address)
        {
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
            {
                throw new WebAuthenticationException(address);
            }
        }

        internal OAuthToken RefreshToken(string refreshToken)
        {
            return Access(index =>
            {
                var old = index.Tokens.FirstOrDefault(t => t.RefreshToken == refreshToken);
                if (old == null)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "invalid_grant");
                }

                index.Tokens.Remove(old);
                return NewToken(index, old.UserId);
            });
        }

        private static OAuthToken NewToken(CloudIndex index, string userId)
        {
            var record = new TokenRecord
            {
                UserId = userId,
                AccessToken = NewId("at"),
                RefreshToken = NewId("rt"),
                ExpiresAt = DateTime.UtcNow.AddMinutes(index.Account.TokenLifetimeMinutes)
            };
            index.Tokens.RemoveAll(t => t.ExpiresAt < DateTime.UtcNow.AddDays(-30));
            index.Tokens.Add(record);
            return new OAuthToken
            {
                AccessToken = record.AccessToken,
                RefreshToken = record.RefreshToken,
                Subdomain = index.Account.Subdomain,
                ApiControlPlane = index.Account.ControlPlane,
                ApplicationControlPlane = index.Account.ControlPlane,
                ExpirationDate = new DateTimeOffset(record.ExpiresAt, TimeSpan.Zero)
            };
        }

        /// <summary>
        /// The session of the request's AuthId, or a new one for a valid access token.
        /// </summary>
        internal Session GetSession(Request request)
        {
            return Access(index =>
            {
                var authId = request.Client.AuthenticationId;
                if (string.IsNullOrEmpty(authId) || index.Sessions.All(s => s.AuthId != authId))
                {
                    CheckAccessToken(index, request);
                    authId = NewId("au");
                    index.Sessions.Add(new SessionRecord { AuthId = authId, Created = DateTime.UtcNow, UserId = UserIdOf(index, request) });
                }

                return new Session { Id = authId, Principal = ToUser(index, index.Sessions.First(s => s.AuthId == authId).UserId) };
            });
        }

        /// <summary>
        /// The user name of the session of authId, or null where no session has that AuthId (an
        /// unknown or ended one).
        /// </summary>
        public string SessionUserName(string authId)
        {
            return Read(index =>
            {
                var session = index.Sessions.FirstOrDefault(s => s.AuthId == authId);
                return session == null ? null : ToUser(index, session.UserId).Username;
            });
        }

        /// <summary>
        /// Ends the session of authId, as a sign-out on the web site does.
        /// </summary>
        public void EndSession(string authId)
        {
            Access(index => index.Sessions.RemoveAll(s => s.AuthId == authId));
        }

        private static void CheckAccessToken(CloudIndex index, Request request)
        {
            var token = request.Client.AccessToken;
            if (string.IsNullOrEmpty(token) || !index.Tokens.Any(t => t.AccessToken == token && t.ExpiresAt > DateTime.UtcNow))
            {
                throw new WebAuthenticationException(request.Address);
            }
        }

        /// <summary>
        /// Refuses a request that carries neither a known AuthId nor a valid access token.
        /// </summary>
        private static void Authenticate(CloudIndex index, Request request)
        {
            // A restricted zone's proxy asks for its own sign-in, the credentials the client
            // keeps for its host.
            var zone = index.Account.RestrictedZones.FirstOrDefault(z => string.Equals(z.Host, request.Address.Host, StringComparison.OrdinalIgnoreCase));
            var credential = zone == null ? null : request.Client.CredentialsFor(request.Address);
            if (zone != null && (credential == null || credential.UserName != zone.UserName || credential.Password != zone.Password))
            {
                throw new WebAuthenticationException(request.Address);
            }

            var authId = request.Client.AuthenticationId;
            if (string.IsNullOrEmpty(authId) || index.Sessions.All(s => s.AuthId != authId))
            {
                CheckAccessToken(index, request);
            }
        }

        /// <summary>
        /// The user of id, or without an id the user who asks.
        /// </summary>
        internal User GetUser(Request request, string id)
        {
            return Read(request, index =>
            {
                if (!string.IsNullOrEmpty(id) && id != index.Account.UserId && index.Account.OtherUsers.All(u => u.Id != id))
                {
                    throw NotFound("User " + id);
                }

                return (User)ToUser(index, string.IsNullOrEmpty(id) ? UserIdOf(index, request) : id);
            });
        }

        /// <summary>
        /// The user of the request's session or access token: null for the account's own user.
        /// </summary>
        private static string UserIdOf(CloudIndex index, Request request)
        {
            var session = index.Sessions.FirstOrDefault(s => s.AuthId == request.Client.AuthenticationId);
            return session != null ? session.UserId : index.Tokens.FirstOrDefault(t => t.AccessToken == request.Client.AccessToken)?.UserId;
        }

        /// <summary>
        /// The account's own user (userId null or its id), else the other user of that id.
        /// </summary>
        private static AccountUser ToUser(CloudIndex index, string userId = null)
        {
            var account = index.Account;
            var other = account.OtherUsers.FirstOrDefault(u => u.Id == userId);
            return new AccountUser
            {
                Id = other?.Id ?? account.UserId,
                Username = other?.UserName ?? account.UserName,
                FirstName = other == null ? account.FirstName : other.FirstName,
                LastName = other == null ? account.LastName : other.LastName,
                FullName = (other == null ? account.FirstName + " " + account.LastName : other.FirstName + " " + other.LastName).Trim(),
                IsAdministrator = other == null && account.IsAdministrator,
                Roles = new[] { UserRole.Employee },
                HomeFolder = other == null ? new Folder { Id = account.HomeFolderId } : null,
                Account = new Account { Id = account.Id, CompanyName = account.CompanyName, PlanName = account.PlanName }
            };
        }

        internal Account GetBranding(Request request)
        {
            var account = Account;
            return new Account { Id = account.Id, CompanyName = account.CompanyName };
        }

        internal SSOInfo GetSsoInfo(Request request, string subdomain)
        {
            var account = AccountOf(subdomain);
            return new SSOInfo
            {
                ApiControlPlane = account.ControlPlane,
                AppControlPlane = account.ControlPlane,
                Info = new[] { new SSOInfoEntry { Key = "MeldarixForms", Value = "https://" + account.Subdomain + "." + account.ControlPlane + "/login" } }
            };
        }

        internal RequireWebPopResult RequireWebPop(Request request, string subdomain)
        {
            return new RequireWebPopResult { RequireWebPop = AccountOf(subdomain).RequireWebPop };
        }

        private AccountRecord AccountOf(string subdomain)
        {
            var account = Account;
            if (!string.Equals(subdomain, account.Subdomain, StringComparison.OrdinalIgnoreCase))
            {
                throw NotFound("Account " + subdomain);
            }

            return account;
        }

        internal OutlookInformation GetOutlookInformation(Request request)
        {
            return Read(request, index =>
            {
                if (index.Account.OutlookLinkExpiration == null)
                {
                    throw NotFound("Outlook settings");
                }

                return new OutlookInformation { LinkExpiration = new LinkExpiration { Value = index.Account.OutlookLinkExpiration } };
            });
        }

        internal ODataFeed<Capability> GetCapabilities(Request request)
        {
            return Read(request, index => new ODataFeed<Capability>
            {
                Feed = index.Account.Capabilities.Select(name => new Capability { Name = new SafeEnum<CapabilityName> { Value = name } }).ToList()
            });
        }

        internal AccountPreferences GetPreferences(Request request)
        {
            return Read(request, index => new AccountPreferences
            {
                EnableSync = index.Account.EnableSync,
                EnableFileLocking = index.Account.EnableFileLocking,
                EnableAutoUpdate = index.Account.EnableAutoUpdate,
                CanaryMaxVersion = index.Account.CanaryMaxVersion,
                MacCanaryMaxVersion = index.Account.MacCanaryMaxVersion,
                ConcurrentTransferLimit = index.Account.ConcurrentTransferLimit,
                RequireLoginOnDownload = index.Account.RequireLoginOnDownload
            });
        }

        internal PowerTools GetPowerTools(Request request)
        {
            return Read(request, index => new PowerTools { SyncOverrideKey = index.Account.SyncOverrideKey });
        }

        internal EnsSubscriberConfiguration GetEnsConfiguration(Request request)
        {
            return Read(request, index => new EnsSubscriberConfiguration
            {
                RecommendedPollingSyncInterval = TimeSpan.FromSeconds(index.Account.EnsPollingIntervalSeconds),
                FailSafePollingCount = index.Account.EnsFailSafePollingCount
            });
        }

        internal DeviceUser RegisterDevice(Request request, DeviceUser deviceUser)
        {
            return Write(request, index =>
            {
                var device = index.Devices.FirstOrDefault(d => d.Id == deviceUser.Device.Id);
                if (device == null)
                {
                    device = new DeviceRecord { Id = deviceUser.Device.Id };
                    index.Devices.Add(device);
                }

                device.FriendlyName = deviceUser.FriendlyName;
                device.ToolVersion = deviceUser.Device.ToolVersion;
                return new DeviceUser { Id = device.Id, FriendlyName = device.FriendlyName, DeviceType = deviceUser.DeviceType, Device = new Device { Id = device.Id } };
            });
        }

        /// <summary>
        /// The wipes asked for the device. The device's id is enough: the check is made without
        /// signing in (RestV3Wrapper.CheckWipe uses a client of its own), also after a failed sign-in.
        /// </summary>
        internal DeviceStatus GetDeviceStatus(Request request, string deviceId)
        {
            return Read(index =>
            {
                var device = FindDevice(index, deviceId);
                return new DeviceStatus
                {
                    UsersToWipe = device.WipeToken == null
                        ? new List<DeviceUserWipe>()
                        : new List<DeviceUserWipe> { new DeviceUserWipe { Id = index.Account.UserId, WipeToken = device.WipeToken } }
                };
            });
        }

        /// <summary>
        /// Records that the device finished its wipe. The report comes without signing in (the
        /// user's settings are gone by then): its wipe token must be the one the wipe was asked with.
        /// </summary>
        internal void ReportWipeDone(Request request, string deviceId, DeviceWipeReport report)
        {
            Access(index =>
            {
                var device = FindDevice(index, deviceId);
                if (device.WipeToken == null || report?.WipeResults == null || report.WipeResults.All(result => result.WipeToken != device.WipeToken))
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "No wipe of device " + deviceId + " was asked with this token");
                }

                device.WipeToken = null;
                device.WipeDone = DateTime.UtcNow;
                return true;
            });
        }

        /// <summary>
        /// The device as the account knows it, e.g. whether its wipe was reported done.
        /// </summary>
        public DeviceRecord Device(string deviceId)
        {
            return Read(index => FindDevice(index, deviceId));
        }

        private static DeviceRecord FindDevice(CloudIndex index, string deviceId)
        {
            var device = index.Devices.FirstOrDefault(d => d.Id == deviceId);
            if (device == null)
            {
                throw NotFound("Device " + deviceId);
            }

            return device;
        }

        /// <summary>
        /// The NPS survey the account offers its user (NpsSurveyUrl), unless the user took that
        /// survey or opted out of surveys.
        /// </summary>
        internal ToolSurvey GetSurvey(Request request)
        {
            return Read(request, index =>
            {
                var account = index.Account;
                return string.IsNullOrEmpty(account.NpsSurveyUrl) || account.NpsSurveyUrl == account.NpsSurveyTaken || account.NpsOptOut
                    ? null
                    : new ToolSurvey { SurveyURL = account.NpsSurveyUrl };
            });
        }

        internal void CompleteSurvey(Request request, string surveyUrl)
        {
            Write(request, index => index.Account.NpsSurveyTaken = surveyUrl);
        }

        internal void SetSurveyOptOut(Request request, bool optOut)
        {
            Write(request, index => index.Account.NpsOptOut = optOut);
        }

        internal Share CreateShare(Request request, Share share)
        {
            return Write(request, index =>
            {
                var record = new ShareRecord
                {
                    Id = NewId("s"),
                    Title = share.Title,
                    ItemIds = share.Items.Select(item => FindItem(index, Request.IdOf(item.url)).Id).ToList(),
                    ExpirationDate = share.ExpirationDate
                };
                index.Shares.Add(record);
                return new Share { Id = record.Id, Title = record.Title, ExpirationDate = record.ExpirationDate };
            });
        }

        #region Items

        internal Item GetItem(Request request, string idOrAlias)
        {
            return Read(request, index => IsVirtualFolder(idOrAlias) ? VirtualFolder(index, idOrAlias) : ToModel(index, FindItem(index, idOrAlias)));
        }

        internal Item GetItemByPath(Request request, string path)
        {
            return Read(request, index =>
            {
                // A path starts at the account's root, above the home folder: "/Personal Folders/Docs".
                var item = FindItem(index, index.Account.HomeFolderId);
                var names = (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 0 && !string.Equals(item.FileName, names[0], StringComparison.OrdinalIgnoreCase))
                {
                    throw NotFound("Path " + path);
                }

                foreach (var name in names.Skip(1))
                {
                    item = Children(index, item.Id).FirstOrDefault(child => string.Equals(child.FileName, name, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        throw NotFound("Path " + path);
                    }
                }

                return ToModel(index, item);
            });
        }

        internal ODataFeed<Item> GetChildren(Request request, string folderId)
        {
            return Read(request, index =>
            {
                var children = IsVirtualFolder(folderId)
                    ? VirtualChildren(index, request, folderId)
                    : Children(index, FindItem(index, folderId).Id).Select(child => ToModel(index, child));
                if (request.TypeFilter != null)
                {
                    children = children.Where(request.TypeFilter.Admits);
                }

                return new ODataFeed<Item> { Feed = children.ToList() };
            });
        }

        /// <summary>
        /// The folders above the item, from the top of the user's tree down to its parent: the
        /// top, then the home folder, or the shared folders and the shared folder that holds it.
        /// </summary>
        internal ODataFeed<Item> GetBreadcrumbs(Request request, string itemId)
        {
            return Read(request, index =>
            {
                var userId = UserIdOf(index, request) ?? index.Account.UserId;
                var crumbs = new List<Item>();
                var item = FindItem(index, itemId);
                while (item.ParentId != null && !IsSharedWith(item, userId))
                {
                    item = FindItem(index, item.ParentId);
                    crumbs.Insert(0, ToModel(index, item));
                }

                if (IsSharedWith(item, userId))
                {
                    crumbs.Insert(0, VirtualFolder(index, SharedFolderId));
                }

                crumbs.Insert(0, VirtualFolder(index, TopFolderId));
                return new ODataFeed<Item> { Feed = crumbs };
            });
        }

        /// <summary>
        /// A restricted zone's folder is reached through the zone's proxy.
        /// </summary>
        internal Redirection GetRedirection(Request request, string id)
        {
            return Read(request, index =>
            {
                var folderId = FindItem(index, id).Id;
                var zone = index.Account.RestrictedZones.FirstOrDefault(z => z.FolderId == folderId);
                return zone == null
                    ? new Redirection { Available = false }
                    : new Redirection { Available = true, Uri = new Uri("https://" + zone.Host + "/sf/v3/Items(" + folderId + ")") };
            });
        }

        private static bool IsVirtualFolder(string id)
        {
            return id == TopFolderId || id == SharedFolderId || id == FavoritesFolderId;
        }

        private static bool IsSharedWith(ItemRecord item, string userId)
        {
            return item.SharedWith != null && item.SharedWith.Contains(userId);
        }

        private static Folder VirtualFolder(CloudIndex index, string id)
        {
            var name = id == SharedFolderId ? "Shared Folders" : id == FavoritesFolderId ? "Favorites" : string.Empty;
            return new Folder
            {
                Id = id, Name = name, FileName = name,
                Info = new ItemInfo { CanDownload = true, CanView = true },
                Creator = new Principal { Id = index.Account.UserId, Username = index.Account.UserName }
            };
        }

        private IEnumerable<Item> VirtualChildren(CloudIndex index, Request request, string id)
        {
            var userId = UserIdOf(index, request) ?? index.Account.UserId;
            switch (id)
            {
                case TopFolderId:
                    return new[] { ToModel(index, FindItem(index, index.Account.HomeFolderId)), VirtualFolder(index, SharedFolderId), VirtualFolder(index, FavoritesFolderId) };
                case SharedFolderId:
                    return index.Items.Where(i => i.IsFolder && i.IsCurrent && !i.IsDeleted && IsSharedWith(i, userId)).Select(i => ToModel(index, i)).ToList();
                default:
                    return index.Account.FavoriteFolderIds.Select(favorite => index.Items.FirstOrDefault(i => i.Id == favorite && !i.IsDeleted))
                        .Where(i => i != null).Select(i => ToModel(index, i)).ToList();
            }
        }

        /// <summary>
        /// The size of the current files in the folder and below.
        /// </summary>
        private static long FolderSize(CloudIndex index, string folderId)
        {
            return Children(index, folderId).Sum(child => child.IsFolder ? FolderSize(index, child.Id) : child.Size);
        }

        /// <summary>
        /// Every version of the stream that the id (a stream id or one version's id) belongs to.
        /// </summary>
        internal ODataFeed<Item> GetStream(Request request, string id)
        {
            return Read(request, index =>
            {
                var streamId = FindItem(index, id).StreamId;
                return new ODataFeed<Item>
                {
                    Feed = index.Items.Where(i => i.StreamId == streamId && !i.IsDeleted).Select(i => ToModel(index, i)).ToList()
                };
            });
        }

        /// <summary>
        /// Moves the item when the update carries another parent and renames it (every version of
        /// a file) when it carries a name.
        /// </summary>
        internal Item UpdateItem(Request request, string id, Item update)
        {
            return Write(request, index =>
            {
                var item = FindItem(index, id);
                if (update.Parent != null && update.Parent.Id != item.ParentId)
                {
                    Move(index, request, item, update.Parent.Id);
                }

                if (!string.IsNullOrEmpty(update.FileName ?? update.Name))
                {
                    foreach (var version in Versions(index, item))
                    {
                        version.FileName = update.FileName ?? update.Name;
                        version.Name = update.Name ?? update.FileName;
                    }

                    Changed(index, request, "ItemRenamed", item, item.ParentId);
                }

                return ToModel(index, item);
            });
        }

        private static IEnumerable<ItemRecord> Versions(CloudIndex index, ItemRecord item)
        {
            return item.StreamId == null ? new[] { item } : index.Items.Where(i => i.StreamId == item.StreamId).ToArray();
        }

        private static IEnumerable<ItemRecord> Children(CloudIndex index, string folderId)
        {
            return index.Items.Where(i => i.ParentId == folderId && i.IsCurrent && !i.IsDeleted);
        }

        /// <summary>
        /// The item with this id, the current version of this stream id, or the home folder for
        /// its aliases; a missing item is a 404.
        /// </summary>
        private static ItemRecord FindItem(CloudIndex index, string idOrAlias)
        {
            var id = HomeAliases.Contains((idOrAlias ?? string.Empty).ToLowerInvariant()) ? index.Account.HomeFolderId : idOrAlias;
            var item = index.Items.FirstOrDefault(i => i.Id == id && !i.IsDeleted)
                ?? index.Items.FirstOrDefault(i => i.StreamId == id && i.IsCurrent && !i.IsDeleted);
            if (item == null)
            {
                throw NotFound("Item " + idOrAlias);
            }

            return item;
        }

        /// <summary>
        /// Records a change in the journal and marks the folders above it as changed.
        /// </summary>
        private static void Changed(CloudIndex index, Request request, string eventType, ItemRecord item, string parentId)
        {
            var now = DateTime.UtcNow;
            item.ProgenyEditDate = now;
            for (var folder = index.Items.FirstOrDefault(i => i.Id == parentId); folder != null; folder = index.Items.FirstOrDefault(i => i.Id == folder.ParentId))
            {
                folder.ProgenyEditDate = now;
            }

            index.Journal.Add(new JournalEntry
            {
                Sequence = index.Journal.Count == 0 ? 1 : index.Journal[index.Journal.Count - 1].Sequence + 1,
                Time = now,
                EventType = eventType,
                ItemId = item.Id,
                ParentId = parentId,
                DeviceId = request.DeviceId
            });
        }

        private Item ToModel(CloudIndex index, ItemRecord record)
        {
            var account = index.Account;
            Item item;
            if (record.IsFolder)
            {
                item = new Folder
                {
                    FileCount = Children(index, record.Id).Count(i => !i.IsFolder),
                    HasRemoteChildren = account.RestrictedZones.Any(z => z.FolderId == record.Id),
                    Info = new ItemInfo { CanDownload = true, CanDeleteCurrentItem = true, CanUpload = true, CanView = true, IsVersioningEnabled = account.FileVersioning }
                };
            }
            else
            {
                var fileLock = index.Locks.FirstOrDefault(l => l.StreamId == record.StreamId);
                item = new File
                {
                    Hash = record.Hash,
                    Info = new ItemInfo { CanDownload = true, CanDeleteCurrentItem = true },
                    LockedBy = fileLock == null ? null : ToUser(index, fileLock.OwnerId),
                    FileLockInfo = fileLock == null ? null : ToLock(index, fileLock)
                };
            }

            item.Id = record.Id;
            item.Name = record.Name;
            item.FileName = record.FileName;
            item.StreamID = record.StreamId;
            item.FileSizeBytes = record.IsFolder ? FolderSize(index, record.Id) : record.Size;
            item.CreationDate = record.CreationDate;
            item.ProgenyEditDate = record.ProgenyEditDate;
            item.ClientCreatedDate = record.ClientCreatedDate;
            item.ClientModifiedDate = record.ClientModifiedDate;
            item.Parent = record.ParentId == null ? null : new Folder { Id = record.ParentId };
            var creator = ToUser(index, record.OwnerId);
            item.Creator = new Principal { Id = creator.Id, Username = creator.Username };
            item.CreatorFirstName = creator.FirstName;
            item.CreatorLastName = creator.LastName;
            item.CreatorNameShort = creator.FirstName;
            item.Zone = new Zone { Id = "zo-local", Name = "Local cloud", ZoneType = ZoneType.MeldaRixWithTransferMeldaRix, ZoneServices = ZoneService.Storage, Version = "5.0" };
            return item;
        }

        #endregion

        #region Locks

        internal FileLock CreateLock(Request request, string itemId)
        {
            return Write(request, index =>
            {
                var item = FindItem(index, itemId);
                var existing = index.Locks.FirstOrDefault(l => l.StreamId == item.StreamId);
                if (existing != null)
                {
                    throw new ODataException(HttpStatusCode.Conflict, "The file is locked");
                }

                var fileLock = new LockRecord { StreamId = item.StreamId, LockId = NewId("lk"), ExpirationTimeInMinutes = 60, OwnerId = UserIdOf(index, request) };
                index.Locks.Add(fileLock);
                return ToLock(index, fileLock);
            });
        }

        internal FileLock GetLock(Request request, string itemId)
        {
            return Read(request, index =>
            {
                var item = FindItem(index, itemId);
                var fileLock = index.Locks.FirstOrDefault(l => l.StreamId == item.StreamId);
                if (fileLock == null)
                {
                    throw NotFound("Lock of " + itemId);
                }

                return ToLock(index, fileLock);
            });
        }

        internal void DeleteLock(Request request, string itemId, string lockId)
        {
            Write(request, index =>
            {
                var item = FindItem(index, itemId);
                if (index.Locks.RemoveAll(l => l.StreamId == item.StreamId && l.LockId == lockId) == 0)
                {
                    throw NotFound("Lock " + lockId);
                }

                return true;
            });
        }

        private static FileLock ToLock(CloudIndex index, LockRecord fileLock)
        {
            var owner = ToUser(index, fileLock.OwnerId);
            return new FileLock
            {
                LockId = fileLock.LockId,
                LockType = LockType.Exclusive,
                Owner = new Principal { Id = owner.Id, Username = owner.Username },
                ExpirationTimeInMinutes = fileLock.ExpirationTimeInMinutes
            };
        }

        #endregion

        /// <summary>
        /// Answers a query built outside the SDK (new Query&lt;T&gt;(client).Uri(..).Action(..)).
        /// </summary>
        internal object Dispatch(Request request)
        {
            if (request.Query.ActionName == "Subscribe")
            {
                return Read(request, index => new EnsSubscriptionToken { Id = NewId("es"), EntityId = FindItem(index, request.AddressId).Id });
            }

            throw new ODataException(HttpStatusCode.NotFound, "No such action: " + request.Query.ActionName);
        }

        /// <summary>
        /// The journal's last entry, where a new change notification subscriber starts.
        /// </summary>
        internal long LastChange(Request request)
        {
            return Read(request, index => index.Journal.Count == 0 ? 0 : index.Journal[index.Journal.Count - 1].Sequence);
        }

        /// <summary>
        /// The journal entries after sequence, each with the folders its item was in when it
        /// changed (its parent first) and its path there.
        /// </summary>
        internal List<ChangeNotice> ChangesAfter(Request request, long sequence)
        {
            return Read(request, index => index.Journal.Where(entry => entry.Sequence > sequence).Select(entry =>
            {
                // The path is the ids of the folders above the item and the item's, from the top.
                var notice = new ChangeNotice { Entry = entry, Path = "/" + entry.ItemId };
                for (var folder = index.Items.FirstOrDefault(i => i.Id == entry.ParentId); folder != null; folder = index.Items.FirstOrDefault(i => i.Id == folder.ParentId))
                {
                    notice.Folders.Add(folder.Id);
                    notice.Path = "/" + folder.Id + notice.Path;
                }

                return notice;
            }).ToList());
        }

        internal static string HashOf(Stream content)
        {
            var hash = MD5HashProviderFactory.GetHashProvider().CreateHash();
            var buffer = new byte[81920];
            int read;
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash.Append(buffer, 0, read);
            }

            hash.Finalize(buffer, 0, 0);
            return hash.GetComputedHashAsString();
        }

        /// <summary>
        /// Ids of 36 characters: a prefix ("fo" folder, "fi" file, "st" stream, ...) and the rest
        /// of a Guid.
        /// </summary>
        internal static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString().Substring(prefix.Length);
        }

        private static ODataException NotFound(string what)
        {
            return new ODataException(HttpStatusCode.NotFound, what + " was not found");
        }

        private T Read<T>(Request request, Func<CloudIndex, T> operation)
        {
            return Access(index =>
            {
                Authenticate(index, request);
                return operation(index);
            }, false);
        }

        private T Read<T>(Func<CloudIndex, T> operation)
        {
            return Access(operation, false);
        }

        private T Write<T>(Request request, Func<CloudIndex, T> operation)
        {
            return Access(index =>
            {
                Authenticate(index, request);
                return operation(index);
            });
        }

        /// <summary>
        /// Runs operation on the index under a lock that other processes respect (waiting while
        /// another holds it), and saves the index afterwards when save is set. Where no store is
        /// set up, no cloud answers: the request fails as one to a server that cannot be reached.
        /// </summary>
        private T Access<T>(Func<CloudIndex, T> operation, bool save = true, bool setUp = false)
        {
            lock (ProcessLock)
            {
                if (!setUp && !System.IO.File.Exists(IndexFile))
                {
                    throw new WebException("Unable to connect to the remote server: no cloud store in " + Folder, WebExceptionStatus.ConnectFailure);
                }

                Directory.CreateDirectory(Folder);
                using (LockFolder())
                {
                    var index = System.IO.File.Exists(IndexFile)
                        ? JsonConvert.DeserializeObject<CloudIndex>(System.IO.File.ReadAllText(IndexFile))
                        : new CloudIndex();
                    var result = operation(index);
                    if (save)
                    {
                        // Written beside it and renamed over it, so a writer killed midway leaves the old index.
                        var written = IndexFile + ".new";
                        System.IO.File.WriteAllText(written, JsonConvert.SerializeObject(index, Formatting.Indented));
                        if (System.IO.File.Exists(IndexFile))
                        {
                            System.IO.File.Replace(written, IndexFile, null);
                        }
                        else
                        {
                            System.IO.File.Move(written, IndexFile);
                        }
                    }

                    return result;
                }
            }
        }

        private FileStream LockFolder()
        {
            var lockFile = Path.Combine(Folder, ".lock");
            for (var attempt = 0; ; attempt++)
            {
                FileStream stream = null;
                try
                {
                    stream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // The share mode holds across processes on Windows only; the record lock holds
                    // under Mono too (a POSIX lock), but not between threads of one process.
                    stream.Lock(0, 1);
                    return stream;
                }
                catch (IOException e) when (!(e is DirectoryNotFoundException) && attempt < 1500)
                {
                    stream?.Dispose();
                    Thread.Sleep(20);
                }
            }
        }
    }
}

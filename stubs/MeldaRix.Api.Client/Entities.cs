// Stand-in for the maker's cloud SDK: the entity sets of the API. Each method builds the query
// that the local cloud store answers.
using System;
using System.Collections.Generic;
using System.IO;
using MeldaRix.Api.Client.LocalCloud;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Entities
{
    public interface IEntityBase
    {
        IMeldaRixClient Client { get; }
        string Entity { get; }
    }

    public abstract class EntityBase : IEntityBase
    {
        protected EntityBase(IMeldaRixClient client, string entity)
        {
            Client = client;
            Entity = entity;
        }

        public IMeldaRixClient Client { get; }
        public string Entity { get; }

        /// <summary>
        /// The address "{BaseUri}/{Entity}".
        /// </summary>
        protected Uri EntitySetUri => new Uri(Client.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + Entity);

        /// <summary>
        /// The address "{BaseUri}/{Entity}({id})".
        /// </summary>
        protected Uri EntityUri(string id)
        {
            return new Uri(EntitySetUri.AbsoluteUri + "(" + id + ")");
        }

        internal Query<T> Build<T>(Uri address, Func<Request, T> operation) where T : class
        {
            return new Query<T>(Client, address, operation);
        }

        internal Query Build(Uri address, Action<Request> operation)
        {
            return new Query(Client, address, operation);
        }
    }

    public interface IItemsEntity : IEntityBase
    {
        Uri GetAlias(string idOrAlias);
        IQuery<Item> Get(Uri url);
        IQuery<Item> Get(Uri url, bool allowMissingValues);
        IQuery<ODataFeed<Item>> GetChildren(Uri url);
        IQuery<ODataFeed<Item>> GetBreadcrumbs(Uri url);
        IQuery<ODataFeed<Item>> Stream(Uri url);
        IQuery<Item> ByPath(string path);
        IQuery<Item> ByPath(Uri baseUri, string path);
        IQuery<Item> Update(Uri url, Item item);
        IQuery<Redirection> GetRedirection(Uri url);
        IQuery<Folder> CreateFolder(Uri parentUrl, Folder folder);
        IQuery Delete(Uri url);
        IQuery<Stream> Download(Uri url);
        IQuery<Stream> BulkDownload(Uri parentUrl, List<string> ids);
        IQuery<UploadSpecification> Upload2(Uri parentUrl, UploadRequestParams parameters);
    }

    public class ItemsEntity : EntityBase, IItemsEntity
    {
        public ItemsEntity(IMeldaRixClient client) : base(client, "Items")
        {
        }

        public Uri GetAlias(string idOrAlias)
        {
            return EntityUri(idOrAlias);
        }

        public IQuery<Item> Get(Uri url)
        {
            return Build(url, request => request.Store.GetItem(request, request.AddressId));
        }

        public IQuery<Item> Get(Uri url, bool allowMissingValues)
        {
            return Get(url);
        }

        public IQuery<ODataFeed<Item>> GetChildren(Uri url)
        {
            return Build(url, request => request.Store.GetChildren(request, request.AddressId));
        }

        public IQuery<ODataFeed<Item>> GetBreadcrumbs(Uri url)
        {
            return Build(url, request => request.Store.GetBreadcrumbs(request, request.AddressId));
        }

        public IQuery<ODataFeed<Item>> Stream(Uri url)
        {
            return Build(url, request => request.Store.GetStream(request, request.AddressId));
        }

        public IQuery<Item> ByPath(string path)
        {
            return Build(new Uri(EntitySetUri.AbsoluteUri + "/ByPath"), request => request.Store.GetItemByPath(request, path));
        }

        public IQuery<Item> ByPath(Uri baseUri, string path)
        {
            return Build(baseUri, request => request.Store.GetItemByPath(request, path));
        }

        public IQuery<Item> Update(Uri url, Item item)
        {
            return Build(url, request => request.Store.UpdateItem(request, request.AddressId, item));
        }

        /// <summary>
        /// The proxy of the restricted zone that holds the folder; other items are not redirected.
        /// </summary>
        public IQuery<Redirection> GetRedirection(Uri url)
        {
            return Build(url, request => request.Store.GetRedirection(request, request.AddressId));
        }

        /// <summary>
        /// Creates the folder under the parent; a folder of that name already there is the answer.
        /// </summary>
        public IQuery<Folder> CreateFolder(Uri parentUrl, Folder folder)
        {
            return Build(parentUrl, request => request.Store.CreateFolder(request, request.AddressId, folder.Name ?? folder.FileName));
        }

        /// <summary>
        /// Deletes the item: a file with all its versions, a folder with all it holds.
        /// </summary>
        public IQuery Delete(Uri url)
        {
            return Build(url, request => request.Store.DeleteItem(request, request.AddressId));
        }

        /// <summary>
        /// The file's content; Expect&lt;DownloadSpecification&gt;() gives where to fetch it instead.
        /// </summary>
        public IQuery<Stream> Download(Uri url)
        {
            return ContentQuery(new Uri(url.AbsoluteUri + "/Download"));
        }

        /// <summary>
        /// A zip of the parent's files with these ids; Expect&lt;DownloadSpecification&gt;() gives
        /// where to fetch it instead.
        /// </summary>
        public IQuery<Stream> BulkDownload(Uri parentUrl, List<string> ids)
        {
            return ContentQuery(new Uri(parentUrl.AbsoluteUri + "/BulkDownload?ids=" + Uri.EscapeDataString(string.Join(",", ids))));
        }

        private IQuery<Stream> ContentQuery(Uri contentUrl)
        {
            var query = Build(contentUrl, request => request.Store.OpenContent(request, contentUrl));
            query.Alternatives[typeof(DownloadSpecification)] = request => request.Store.DownloadSpecification(request, contentUrl);
            return query;
        }

        public IQuery<UploadSpecification> Upload2(Uri parentUrl, UploadRequestParams parameters)
        {
            return Build(parentUrl, request => request.Store.BeginUpload(request, request.AddressId, parameters));
        }
    }

    public class AccountsEntity : EntityBase
    {
        public AccountsEntity(IMeldaRixClient client) : base(client, "Accounts")
        {
        }

        public IQuery<Account> GetBranding()
        {
            return Build(EntityUri("branding"), request => request.Store.GetBranding(request));
        }

        public IQuery<SSOInfo> GetSSOInfo(string subdomain)
        {
            return Build(EntityUri("sso"), request => request.Store.GetSsoInfo(request, subdomain));
        }

        public IQuery<RequireWebPopResult> RequireWebPop(string subdomain)
        {
            return Build(EntityUri("webpop"), request => request.Store.RequireWebPop(request, subdomain));
        }

        /// <summary>
        /// Whether the account asks for sign-in in the browser, for a user name if given.
        /// </summary>
        public IQuery<RequireWebPopResult> RequireWebPop(string subdomain, string username, bool checkAllControlPlanes)
        {
            return RequireWebPop(subdomain);
        }

        public IQuery<AccountPreferences> GetPreferences()
        {
            return Build(EntityUri("preferences"), request => request.Store.GetPreferences(request));
        }

        public IQuery<OutlookInformation> GetOutlookInformation()
        {
            return Build(EntityUri("outlook"), request => request.Store.GetOutlookInformation(request));
        }

        internal Uri Address(string name)
        {
            return EntityUri(name);
        }
    }

    public class CapabilitiesEntity : EntityBase
    {
        public CapabilitiesEntity(IMeldaRixClient client) : base(client, "Capabilities")
        {
        }

        public IQuery<ODataFeed<Capability>> Get()
        {
            return Build(EntitySetUri, request => request.Store.GetCapabilities(request));
        }
    }

    public class DevicesEntity : EntityBase
    {
        public DevicesEntity(IMeldaRixClient client) : base(client, "Devices")
        {
        }
    }

    public class UsersEntity : EntityBase
    {
        public UsersEntity(IMeldaRixClient client) : base(client, "Users")
        {
        }

        /// <summary>
        /// The user with this id; an empty id is the signed-in user.
        /// </summary>
        public IQuery<User> Get(string id, Uri url = null)
        {
            return Build(url ?? EntityUri(id), request => request.Store.GetUser(request, id));
        }
    }

    public class SessionsEntity : EntityBase
    {
        public SessionsEntity(IMeldaRixClient client) : base(client, "Sessions")
        {
        }

        public IQuery<Session> Get()
        {
            return Build(EntitySetUri, request => request.Store.GetSession(request));
        }
    }

    public class SharesEntity : EntityBase
    {
        public SharesEntity(IMeldaRixClient client) : base(client, "Shares")
        {
        }

        public IQuery<Share> Create(Share share, bool notify)
        {
            return Build(EntitySetUri, request => request.Store.CreateShare(request, share));
        }
    }

    public class FileLockEntity : EntityBase
    {
        public FileLockEntity(IMeldaRixClient client) : base(client, "FileLock")
        {
        }

        public IQuery<FileLock> CreateByItem(Uri itemUrl, FileLock fileLock)
        {
            return Build(itemUrl, request => request.Store.CreateLock(request, request.AddressId));
        }

        public IQuery<FileLock> GetByItem(Uri itemUrl)
        {
            return Build(itemUrl, request => request.Store.GetLock(request, request.AddressId));
        }

        public IQuery DeleteByItem(Uri itemUrl, string lockId)
        {
            return Build(itemUrl, request => request.Store.DeleteLock(request, request.AddressId, lockId));
        }
    }

    public class PowerToolsEntity : EntityBase
    {
        public PowerToolsEntity(IMeldaRixClient client) : base(client, "PowerTools")
        {
        }

        public IQuery<PowerTools> Get()
        {
            return Build(EntitySetUri, request => request.Store.GetPowerTools(request));
        }
    }
}

namespace MeldaRix.Api.Client.Entities.Extensions
{
    public static class EntityExtensions
    {
        public static IQuery<DeviceUser> CreateByUser(this DevicesEntity devices, Uri userUrl, DeviceUser deviceUser)
        {
            return devices.Build(userUrl, request => request.Store.RegisterDevice(request, deviceUser));
        }

        /// <summary>
        /// The users of the device that a remote wipe was requested for. With singlePlane false
        /// every control plane is asked; the local store is the only one.
        /// </summary>
        public static IQuery<DeviceStatus> Status(this DevicesEntity devices, Uri deviceUrl, bool singlePlane)
        {
            return devices.Build(deviceUrl, request => request.Store.GetDeviceStatus(request, request.AddressId));
        }

        public static IQuery WipeDone(this DevicesEntity devices, Uri deviceUrl, DeviceWipeReport report)
        {
            return devices.Build(deviceUrl, request => request.Store.ReportWipeDone(request, request.AddressId, report));
        }

        public static IQuery<EnsSubscriberConfiguration> GetEnsSubscriberConfiguration(this AccountsEntity accounts)
        {
            return accounts.Build(accounts.Address("ens"), request => request.Store.GetEnsConfiguration(request));
        }
    }
}

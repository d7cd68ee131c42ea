/*
 * Looks up a folder by its alias and turns its zone details into a FolderZoneInfo. Query asks only
 * for the folder's remote-children flag and the zone fields that the mapping reads. Transfer then
 * checks whether the folder has remote children; if so, it follows the item's redirection and
 * reports the new URI as the proxy. MapModelZone uses the folder URI, which may have been
 * redirected, to decide whether the zone supports range requests.
 */
using System;
using System.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers;
using Folder = MeldaRix.Api.Client.Models.Folder;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class FolderGetZoneInfoCall : ITransferApiCall<global::MeldaRix.Api.Client.Models.Item, FolderZoneInfo>
    {
        /// <summary>
        /// Version compares component by component, so "4.100" counts as newer than this but "4.9"
        /// (minor 9) does not.
        /// </summary>
        private static readonly Version MinZoneVersion = new Version("4.90");

        public string FolderId { get; set; }

        public IQuery<global::MeldaRix.Api.Client.Models.Item> Query(IInternalMeldaRixClient api)
        {
            return api
                .Items
                .Get(api.Items.GetAlias(this.FolderId))
                .Select(item => (item as Folder).HasRemoteChildren)
                .Select(item => item.Zone.Id)
                .Select(item => item.Zone.Name)
                .Select(item => item.Zone.ZoneType)
                .Select(item => item.Zone.ZoneServices)
                .Select(item => item.Zone.Version);
        }

        public FolderZoneInfo Transfer(IInternalMeldaRixClient api, global::MeldaRix.Api.Client.Models.Item resultZK)
        {
            Uri folderUri = api.Items.GetAlias(this.FolderId);

            // Only a Folder whose HasRemoteChildren is exactly true is redirected; null or false
            // goes to the plain result below.
            if (resultZK is global::MeldaRix.Api.Client.Models.Folder && ((global::MeldaRix.Api.Client.Models.Folder) resultZK).HasRemoteChildren==true)
            {
                Redirection redirectionZK = api.Items.GetRedirection(folderUri).Execute();

                if (redirectionZK.Available && redirectionZK.Uri != null)
                {
                    // From here on the redirected URI replaces the alias, so the provider check in
                    // SupportsRangeRequest reads the redirect target's provider.
                    folderUri = redirectionZK.Uri;
                    api.Items.Client.OnChangeDomain(null, new Redirection { Uri = folderUri });

                    return new FolderZoneInfo()
                    {
                        ZKProxyUri = folderUri.ToString(),
                        Zone = MapModelZone(resultZK.Zone, folderUri),
                    };
                }
                else
                {
                    // A missing redirect is reported as not found; the original alias is not used
                    // as a fallback.
                    throw new EntityNotFoundException();
                }
            }

            // An empty string, not null, means the folder needs no proxy.
            return new FolderZoneInfo()
            {
                ZKProxyUri = string.Empty,
                Zone = MapModelZone(resultZK.Zone, folderUri),
            };
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateFolderId(FolderId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FolderIsZKCall: FolderId='{0}'", FolderId);
        }

        private static Obrotro.MeldaRix.Services.Zone MapModelZone(global::MeldaRix.Api.Client.Models.Zone zone, Uri folderUri)
        {
            return new Obrotro.MeldaRix.Services.Zone
            {
                Id = zone.Id,
                Name = zone.Name,
                UseCloudTransferThreadCount = UseCloudTransferThreadCountValue(zone.ZoneServices),
                SupportsStandardUpload = SupportsStandardUpload(zone.ZoneType),
                ZoneSupportsRangeRequest = SupportsRangeRequest(zone, folderUri)
            };
        }

        private static bool UseCloudTransferThreadCountValue(ZoneService? zoneService)
        {
            // A null service set counts as no Storage service, so this gives false.
            return zoneService != null && zoneService.Value.HasFlag(ZoneService.Storage);
        }

        private static bool SupportsStandardUpload(ZoneType? zoneType)
        {
            // A null zone type is not equal to the disabled type, so standard upload is reported
            // as supported.
            return zoneType != ZoneType.StorageCenterWithUploadDisabled;
        }

        private static readonly string[] NonConnectorProviders = { "sf", "proxyservice"};

        /// <summary>
        /// Only support range requests from non-connector zones
        /// </summary>
        private static bool SupportsRangeRequest(global::MeldaRix.Api.Client.Models.Zone zone, Uri folderUri)
        {
            var folderProvider = MeldaRixClient.GetProvider(folderUri).ToLower();
            if (string.IsNullOrEmpty(folderProvider))
                return false;
            // The provider must be exactly "sf" or "proxyservice" after lowercasing, so "SF"
            // passes but "sharepoint" returns false.
            if (!NonConnectorProviders.Contains(folderProvider))
                return false;

            //if it is an expedited transfer zone type, then no min version is needed
            if (zone.ZoneType == ZoneType.ExpeditedTransfer || zone.ZoneType == ZoneType.ExpeditedTransferStage)
                return true;
            // Other zone types return false. For these two types the version must be given and at
            // least 4.90: "4.95" gives true, "4.8" gives false.
            return (zone.ZoneType == ZoneType.MeldaRixWithTransferMeldaRix || zone.ZoneType == ZoneType.StorageCenterWithUploadDisabled)
                && zone.Version != null && new Version(zone.Version) >= MinZoneVersion;
        }
    }

    /// <summary>
    /// ZKProxyUri holds the redirected folder URI, or is empty when no redirection was followed.
    /// </summary>
    public class FolderZoneInfo
    {
        public string ZKProxyUri { get; internal set; }

        public Obrotro.MeldaRix.Services.Zone Zone { get; internal set; }
    }
}

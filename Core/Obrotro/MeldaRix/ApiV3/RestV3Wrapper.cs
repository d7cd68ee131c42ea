/*
 * Adapts the sync client's APIWrapper contract to a v3 API client. Each public override builds a
 * typed call object, runs it through one of the ExecuteCall overloads, and maps the ApiResponse to
 * the shape the base class expects: null, an empty string, an empty array, false or a blank entry
 * on error. Every ExecuteCall first gets an api object from the injected provider through
 * TryGetMeldaRixApi, then copies the outcome into the inherited Success, ErrorCode, ErrorMessage
 * and InnerException members through SetResponseValues, so those members describe only the latest
 * call. Methods that take an id or a path resolve it with IdFromIdOrPath, which can itself make a
 * GetItemInfo call; they check Success before going on. Capability lists for transfers are fetched
 * once per host and provider key and kept in a static cache that all instances share, while
 * CheckWipe builds its own api object instead of using the provider.
 */
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using JalvaRa.API;
using SyncCommon.Settings;
using JalvaRa.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Net.Http.Headers;
using System;
using SyncCommon;
using System.Collections.Concurrent;
using System.Reflection;
using MeldaRix.Api.Client.Models;

namespace Obrotro.MeldaRix.ApiV3
{
    public class RestV3Wrapper : APIWrapper
    {
        /// <summary>
        /// Keyed by lower-cased "host/provider". The cache is static, so entries live as long as
        /// the process and are shared by every wrapper instance. Entries are added only after a
        /// successful capability fetch, and this class never removes any.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEnumerable<Capability>> CapabilityCache =
            new ConcurrentDictionary<string, IEnumerable<Capability>>();
        /// <summary>
        /// Serializes the check-then-fetch in GetCachedCapabilities, so concurrent callers asking
        /// for the same key make one capability request rather than several.
        /// </summary>
        private static readonly object ThreadLock = new Object();

        /// <summary>
        /// Handed to the provider on every TryGet, once per executed call.
        /// </summary>
        private readonly ApiUsage _apiUsage;
        private IMeldaRixApiProvider _sfApiProvider;

        /// <summary>
        /// The full proxy uri is used for path lookups in GetItemInfo and to register redirection
        /// credentials on each api object.
        /// </summary>
        private string _zkProxyUri = string.Empty;
        /// <summary>
        /// The proxy uri with its last path segment removed, derived in SetZkProxyUri. It is passed
        /// to most id-based calls and to the capability lookup.
        /// </summary>
        private string _zkProxyUriBase = string.Empty;

        public RestV3Wrapper(IMeldaRixApiProvider sfApiProvider, string zkProxyUri, ApiUsage apiUsage)
        {
            // This runs before the other fields are assigned, which is harmless because
            // SetZkProxyUri only touches the two uri fields.
            SetZkProxyUri(zkProxyUri);
            _sfApiProvider = sfApiProvider;
            _apiUsage = apiUsage;
            // Starts in a success state, so a Success check made before the first call passes.
            SetResponseValues(ApiResponse.Success());
        }

        public void SetZkProxyUri(string zkProxyUri)
        {
            this._zkProxyUri = zkProxyUri;

            if (!string.IsNullOrEmpty(zkProxyUri))
            {
                var trimmedZkProxyUri = _zkProxyUri.TrimEnd('/');
                int lastSlashIndex = trimmedZkProxyUri.LastIndexOf('/');
                if (lastSlashIndex > 0)
                {
                    _zkProxyUriBase = trimmedZkProxyUri.Remove(lastSlashIndex);
                }
            }
        }

        public FolderZoneInfo GetZoneInfo(string folderId)
        {
            // Returns null on any error. The cause is then in ErrorCode and ErrorMessage, set by
            // ExecuteCall.
            var call = new FolderGetZoneInfoCall
            {
                FolderId = folderId
            };

            var apiResult = ExecuteCall(call);
            return apiResult.IsError ? null : apiResult.Value;
        }

        public override FileInfo BulkDownload(string folderId, List<string> fileIds, long totalSize, string tempFilePath, APIWrapper.StatusHandler statusHandler, CancellationToken cancellationToken)
        {
            // This lookup can return null when the fetch fails, so the next line substitutes an
            // empty sequence before appending.
            var providerCaps = GetCachedCapabilities(this, _zkProxyUriBase);
            // Concat builds a new sequence, so the cached list is left unchanged. When the lookup
            // failed, the call gets only the DownloadZipSpecifyZkAddress capability.
            providerCaps = (providerCaps ?? Enumerable.Empty<Capability>()).Concat(new[] { new Capability { Name = CapabilityName.DownloadZipSpecifyZkAddress }});

            var call = new BulkDownloadCall
            {
                ParentFolderId = folderId,
                FileIds = fileIds,
                DownloadToPath = tempFilePath,
                ProviderCapabilities = providerCaps,
                StatusHandler = statusHandler,
                ZKProxyUriBase = _zkProxyUriBase,
                TotalSize = totalSize,
                CancellationToken = cancellationToken
            };

            var result = ExecuteCall(call);
            // On error, null is returned instead of the zip file info.
            return result.IsError ? null : result.Value.DownloadedZip;
        }

        public override bool CheckInFile(string itemIDOrPath, string lockId)
        {
            bool success = false;
            FunctionTrace traceCall = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Checking in {0}", itemIDOrPath);
            // When a path cannot be resolved, Success is false, no lock-delete call is made and
            // false is returned, with the status left from the failed lookup.
            string fileId = IdFromIdOrPath(itemIDOrPath);
            if (Success)
            {
                var call = new FileLockDeleteCall
                {
                    FileId = fileId,
                    LockId = lockId
                };

                var response = ExecuteCall(call);
                success = !response.IsError;
            }

            traceCall.Exit();
            return success;
        }

        public override bool CheckOutFile(string itemIDOrPath, out DateTime? coExpirationDateUtc, out string lockId)
        {
            bool success = false;
            FunctionTrace traceCall = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "Checking out {0}", itemIDOrPath);
            // Both out values are set before any early branch, so callers get null and an empty
            // lock id whenever the checkout fails.
            coExpirationDateUtc = default(DateTime?);
            lockId = string.Empty;
            string fileId = IdFromIdOrPath(itemIDOrPath);
            if (Success)
            {
                var call = new FileLockCreateCall
                {
                    FileId = fileId
                };

                var response = ExecuteCall(call);
                if (!response.IsError)
                {
                    // A missing or zero ExpirationTimeInMinutes gives a zero span, which is
                    // reported as a null expiration. A value of 30 gives UtcNow plus 30 minutes.
                    var expiration = TimeSpan.FromMinutes(response.Value.ExpirationTimeInMinutes ?? 0);
                    coExpirationDateUtc = expiration == TimeSpan.Zero ? default(DateTime?) : DateTime.UtcNow.Add(expiration);
                    lockId = response.Value.LockId;
                }
                success = !response.IsError;
            }

            traceCall.Exit();
            return success;
        }

        public override string CheckoutOwnerID(string itemIDOrPath)
        {
            string userId = string.Empty;

            string fileId = IdFromIdOrPath(itemIDOrPath);
            if (Success)
            {
                var call = new FileLockGetCall
                {
                    FileId = fileId
                };

                var response = ExecuteCall(call);
                // A notfound error is treated as "no lock held": the status is reset to success
                // and an empty owner id is returned, so an empty result alone does not tell
                // unlocked from failed. The status fields tell them apart.
                if (response.Error.Code == ApiErrorCode.notfound)
                {
                    SetResponseValues(ApiResponse.Success());
                }
                else
                {
                    SetResponseValues(response);
                    userId = response.IsError ? string.Empty : response.Value.OwnerId;
                }
            }

            return userId;
        }

        public override List<string> CheckWipe(string applicationCode, string applicationAuthString, string deviceID)
        {
            // Returns a list that holds at most one wipe token, the one for the configured user.
            // The list is empty when the device id is empty, the call fails, or no entry matches.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Error, "Checking for remote wipe");
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(deviceID))
            {
                // With no configured subdomain, the anonymous subdomain is used and the next call
                // is asked to search all control planes.
                bool isWipeOnSameZone = !string.IsNullOrEmpty(Settings.User.Subdomain);
                var sfSubdomain = isWipeOnSameZone ? Settings.User.Subdomain : MeldaRixApi.AnonymousSubdomain;

                // we need to create our own api object to ensure that we ignore the global
                // settings defined in the SyncSettings.SetMeldaRixPlatformContext; ideally we won't
                // want to use the GlobalSyncPreferences check for a particular API control plane,
                // but accomplish it with the RestV3Wrapper. But there are static calls also that
                // we need to pass through to the MeldaRixAPI object. Therefore this workaround

                var controlPlaneZone = ControlPlaneCache.GetApiControlPlane(Settings.User.Subdomain, Settings.User.Tld);
                // This call uses its own api object rather than the shared provider, so it does
                // not go through TryGetMeldaRixApi or SetResponseValues and leaves Success
                // unchanged.
                var api = new MeldaRixApi(sfSubdomain, controlPlaneZone, new ApiUsage { Reason = SyncReason.WipeCheck });

                // CheckAllControlPlanes is true only when no subdomain is configured.
                var checkWipeCall = new GetDeviceStatusCall
                {
                    DeviceId = deviceID,
                    CheckAllControlPlanes = !isWipeOnSameZone
                };

                var resp = api.ExecuteCall(checkWipeCall);

                // The null checks run in this order, and the else-if chain below logs the first
                // condition that stopped processing.
                if (resp != null && !resp.IsError && resp.Value?.UsersToWipe != null)
                {
                    var currentUserId = Settings.User.UserId;
                    functionTrace.Log("Obtained a response with wipe users {0}", resp.Value.UsersToWipe.Count());
                    foreach (var wipeUser in resp.Value.UsersToWipe)
                    {
                        functionTrace.Log("Remote Wipe Token received for User {0}", wipeUser.Id);
                        // Tokens for other user ids are skipped. The first entry that matches the
                        // configured user id is added, and the loop stops there.
                        if (wipeUser.Id != currentUserId)
                        {
                            functionTrace.Log("Wipe Token found for user who is currently not configured. Please check");
                            continue;
                        }
                        else
                        {
                            list.Add(wipeUser.WipeToken);
                            functionTrace.Log("Wipe Token found for currently configured user");
                            break;
                        }
                    }
                }
                else if (resp == null)
                {
                    functionTrace.Error("Obtained a null response");
                }
                else if (resp.IsError)
                {
                    functionTrace.Error("Obtained a error response");
                }
                else if (resp.Value == null)
                {
                    functionTrace.Log("Obtained a null value response");
                }
                else if (resp.Value.UsersToWipe == null)
                {
                    functionTrace.Log("Users to wipe returning null");
                }
            }
            else
            {
                functionTrace.Error("DeviceId is null");
            }

            functionTrace.Exit();
            return list;
        }

        public override string CreateFolderIfNecessary(string parentIdOrPath, string newFolderName)
        {
            // Unlike DeleteFile, no id resolution happens here; parentIdOrPath goes to the call as
            // given. An error yields an empty string.
            var call = new FolderCreateCall
            {
                ParentId = parentIdOrPath,
                FolderName = newFolderName,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            return response.IsError ? string.Empty : response.Value.FolderId;
        }

        public override string CreateNewSendShareID(string type, string title, bool requireLogin, bool requireUserInfo,
                                                    string parentId, string[] itemsToSend, DateTime expirationDate,
                                                    int maxDownloads, bool notify, bool usesStreamIDs)
        {
            // Only the listed arguments reach the call; type and parentId are not part of it. An
            // error yields an empty string instead of a share id.
            var call = new ShareCreateForSendCall
            {
                ShareName = title,
                ItemIds = itemsToSend,
                ExpirationDate = expirationDate,
                RequireLoginForDownload = requireLogin,
                RequireInfoForDownload = requireUserInfo,
                MaxDownloads = maxDownloads,
                NotifyOnDownload = notify,
                ZKProxyUriBase = _zkProxyUriBase,
                UsesStreamIDs = usesStreamIDs
            };

            var response = ExecuteCall(call);
            return response.IsError ? string.Empty : response.Value.ShareId;
        }

        public override bool DeleteFile(string itemIDOrPath)
        {
            string id = this.IdFromIdOrPath(itemIDOrPath);
            // If the id or path could not be resolved, no delete call is made and the lookup's
            // failure status is kept.
            if (!Success)
            {
                return false;
            }
            var call = new ItemDeleteCall
            {
                Id = id
            };
            return !ExecuteCall(call).IsError;
        }

        public override bool DeleteFolder(string sfIDorPath, bool failIfFolderNotEmpty)
        {
            // Folders go through the same ItemDeleteCall as files. The failIfFolderNotEmpty flag
            // does not reach the call.
            return DeleteFile(sfIDorPath);
        }

        public override bool Download(
            string id,
            long fileSizeBytes,
            int numberOfThreads,
            string tempFilePath,
            APIWrapper.StatusHandler statusHandler,
            CancellationToken cancellationToken)
        {
            // The capabilities may be null when the lookup failed; the call receives them as they
            // are.
            var providerCaps = GetCachedCapabilities(this, _zkProxyUriBase);
            var call = new FileDownloadCall
            {
                FileId = id,
                FileSizeBytes = fileSizeBytes,
                TempFilePath = tempFilePath,
                StatusHandler = (c, t) => statusHandler(c, t),
                ZKProxyUriBase = _zkProxyUriBase,
                NumberOfThreads = numberOfThreads,
                ProviderCapabilities = providerCaps,
                CancellationToken = cancellationToken
            };

            var response = ExecuteCall(call);
            return !response.IsError;
        }

        public override string[] GetBreadcrumbs(string folderId)
        {
            var call = new ItemGetBreadcrumbsCall
            {
                ItemId = folderId,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            if (response.IsError)
            {
                // A failed call gives an empty array, and the status fields carry the error.
                return new string[] {};
            }

            var breadCrumbs = new List<string>();
            foreach (var breadCrumb in response.Value)
            {
                // v3 is returning a breadcrum with id 'top' at teh start, which we want to skip in case we see it. Same for allshared.
                if (!String.Equals(breadCrumb.Id, "top") && !String.Equals(breadCrumb.Id, "allshared") && !String.Equals(breadCrumb.Id, folderId))
                {
                    // Display names are collected, not ids, in response order. The requested
                    // folder is dropped by its id check, so for a response top, A, B (B being
                    // folderId) the result is ["A"].
                    breadCrumbs.Add(breadCrumb.FileName);
                }
            }

            return breadCrumbs.ToArray();
        }

        public override String getCompanyName()
        {
            // The branding lookup is keyed by the configured user's subdomain, not by any
            // argument.
            var call = new GetBrandingCall
            {
                Subdomain = Settings.User.Subdomain
            };

            var response = ExecuteCall(call);
            return response.IsError ? String.Empty : response.Value.CompanyName;
        }

        public override string GetCurrentUserID()
        {
            // Uses the same call as GetUserNameByID but with an empty Id, and reads the Id from
            // the response instead of UserName.
            var call = new UserGetByIdCall { Id = "" };

            var response = ExecuteCall(call);
            return response.IsError ? String.Empty : response.Value.Id;
        }

        public override DirectoryEntry4[] GetDirectory(string parentIdOrPath, bool recursive, bool foldersOnly)
        {
            string parentId = IdFromIdOrPath(parentIdOrPath);
            // A path that cannot be resolved yields an empty array without a children request.
            if (!Success)
            {
                return new DirectoryEntry4[] { };
            }

            var call = new FolderGetChildrenCall
            {
                FolderId = parentId,
                FoldersOnly = foldersOnly,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            if (response.IsError)
            {
                return new DirectoryEntry4[] { };
            }

            // return parent entry and its children
            // NOTE: To do this via API call will need to request parent share folder and append it to the return.
            // For now, faking it, just like current api does. See sfapi methos GetVirtualFolderJson
            var parent = new ItemGetResponse
            {
                ID = parentId,
                Type = "Folder"
            };
            // The first element is a synthetic parent entry that carries only an ID and the
            // "Folder" type. A successful result therefore holds at least one entry, so an empty
            // array always marks a failed lookup or call.
            return new List<DirectoryEntry4> { (DirectoryEntry4)parent }.Concat(response.Value).ToArray();
        }

        public override string GetDownloadUrlSingleFile3(string id)
        {
            // Fails an assertion in debug builds and returns an empty string in every build.
            System.Diagnostics.Debug.Assert(false, "GetDownloadUrlSingleFile should have been used in Downloader.");
            return String.Empty;
        }

        public override bool GetFolderVersionSupport(string id)
        {
            var call = new FolderGetVersionEnabledCall
            {
                FolderId = id,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            // False covers both an error and versioning being disabled; Success tells the two
            // apart.
            return !response.IsError && response.Value.VersioningEnabled;
        }

        public override DirectoryEntry4 GetItemInfo(string IDorPath)
        {
            // An id is sent as Id together with the base uri. Anything else is treated as a path,
            // has its separators normalized, and is sent with the full proxy uri.
            var call = IsMeldaRixId(IDorPath)
                ? new ItemGetCall
                {
                    Id = IDorPath,
                    ZKProxyUriBase = _zkProxyUriBase
                }
                : new ItemGetCall
                {
                    Path = FormatPathSeparatorChar(IDorPath),
                    ZKProxyUri = _zkProxyUri
                };

            var response = ExecuteCall(call);
            if (!response.IsError)
            {
                return response.Value;
            }

            // return a dummy value, rather than null
            // fails if we return null; need to track down who might have strong dependency on a scenario
            // of an error and should handle it in a more sophisticated manner
            return new DirectoryEntry4();
        }
        public override DirectoryEntry4[] GetFileVersions(string streamId)
        {
            var call = new FileGetVersionsCall
            {
                StreamId = streamId,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            // An error yields an empty array rather than null.
            return !response.IsError ? response.Value.ToArray() : new DirectoryEntry4[0];
        }

        public override DirectoryEntry4 GetItemInfoByID(string ID)
        {
            // Unlike GetItemInfo, this does not check the id form and returns null on error
            // instead of a blank entry.
            var call = new ItemGetCall
            {
                Id = ID,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            return response.IsError ? null : response.Value;
        }

        public override OutlookPluginAccountSettings GetOutlookPluginAccountSettings()
        {
            var call = new GetOutlookInformationCall();

            var response = ExecuteCall(call);
            // A notfound error returns empty default settings with a success status. Any other
            // error returns null with that error's status.
            if (response.Error.Code == ApiErrorCode.notfound)
            {
                SetResponseValues(ApiResponse.Success());
                return new OutlookPluginAccountSettings();
            }

            SetResponseValues(response);
            return response.IsError ? null : response.Value;
        }

        public override string[] getPlanFeatures()
        {
            // Each plan accessor makes its own current-user request; nothing is cached between
            // getPlanFeatures and getPlanName.
            var call = new UserGetCurrentCall();

            var response = ExecuteCall(call);
            return response.IsError ?  new string[]{} : response.Value.PlanFeatures;
        }

        public override string getPlanName()
        {
            var call = new UserGetCurrentCall();

            var response = ExecuteCall(call);
            return response.IsError ? String.Empty : response.Value.PlanName;
        }

        public override string GetUserNameByID(string userID)
        {
            var call = new UserGetByIdCall { Id = userID };

            var response = ExecuteCall(call);
            return response.IsError ? String.Empty : response.Value.UserName;
        }

        public override void LogCallsAndReset()
        {
            // Only resets the status fields to success; no request is made here.
            SetResponseValues(ApiResponse.Success());
        }

        public override void Logout()
        {
            // As with LogCallsAndReset, only the status is reset; no server call is made in this
            // class.
            SetResponseValues(ApiResponse.Success());
        }

        public override bool MoveFile(string itemIdOrPath, string newParentIdOrPath)
        {
            bool success = false;
            // The source is resolved first and the destination only if that succeeded. Either
            // failure returns false, with that lookup's status in the fields.
            string sourceId = IdFromIdOrPath(itemIdOrPath);
            if (Success)
            {
                string destParentId = IdFromIdOrPath(newParentIdOrPath);
                if (Success)
                {
                    var call = new ItemMoveCall
                    {
                        Id = sourceId,
                        NewParentId = destParentId
                    };

                    success = !ExecuteCall(call).IsError;
                }
            }

            return success;
        }

        public override string RenameFile(string itemId, string streamId, string newFilename)
        {
            var call = new ItemRenameCall
            {
                ItemId = itemId,
                StreamId = streamId,
                NewName = newFilename,
                ZKProxyUriBase = _zkProxyUriBase
            };

            var response = ExecuteCall(call);
            // Returns the name reported in the response rather than the requested newFilename. An
            // error yields an empty string.
            return response.IsError ? string.Empty : response.Value.NewName;
        }

        public override bool ReportWipeDone(string deviceID)
        {
            // Unlike CheckWipe, this goes through the shared provider and updates the status
            // fields.
            var call = new DeviceWipeDoneCall
            {
                DeviceId = deviceID
            };

            return !ExecuteCall(call).IsError;
        }

        public override FileUploadResult SendFileSingleChunk(string localFilepath, string remoteFilename, string parentID,
                                                             APIWrapper.StatusHandler statusHandler, UploadConfig uploadConfig, CancellationToken cancellationToken)
        {
            var providerCaps = GetCachedCapabilities(this, _zkProxyUriBase);
            // Differs from SendFileThreaded only in using UploadMethod.SingleChunk instead of
            // Streams.
            var call = new FileUploadCall
            {
                LocalFilePath = localFilepath,
                FileName = remoteFilename,
                ParentFolderId = parentID,
                StatusHandler = (c, t) => statusHandler(c, t),
                ZKProxyUriBase = _zkProxyUriBase,
                ProviderCapabilities = providerCaps,
                Method = UploadMethod.SingleChunk,
                UploadConfig = uploadConfig,
                CancellationToken = cancellationToken
            };

            var response = ExecuteCall(call);
            // On error, the message and the numeric value of the error code enum are wrapped in a
            // FileUploadResult error, so callers get a result object either way.
            return response.IsError ? FileUploadResult.NewError(response.Error.Message, (int)response.Error.Code) : response.Value;
        }

        public override FileUploadResult SendFileThreaded(string localFilepath, string remoteFilename, string parentID,
                                                          APIWrapper.StatusHandler statusHandler, UploadConfig uploadConfig, CancellationToken cancellationToken)
        {
            var providerCaps = GetCachedCapabilities(this, _zkProxyUriBase);
            var call = new FileUploadCall
            {
                LocalFilePath = localFilepath,
                FileName = remoteFilename,
                ParentFolderId = parentID,
                StatusHandler = (c, t) => statusHandler(c, t),
                ZKProxyUriBase = _zkProxyUriBase,
                ProviderCapabilities = providerCaps,
                Method = UploadMethod.Streams,
                UploadConfig = uploadConfig,
                CancellationToken = cancellationToken
            };

            var response = ExecuteCall(call);
            return response.IsError ? FileUploadResult.NewError(response.Error.Message, (int)response.Error.Code) : response.Value;
        }

        /// <summary>
        /// Kept as an instance method so the static cache loader can make the request through a
        /// given instance's provider. The fetch therefore also overwrites that instance's status
        /// fields.
        /// </summary>
        private ApiResponse<CapabilitiesGetResponse> GetCapabilities(string zkProxyUriBase)
        {
            var call = new CapabilitiesGetCall
            {
                ZKProxyUriBase = zkProxyUriBase
            };

            return ExecuteCall(call);
        }

        /// <summary>
        /// Performs a providers api call to get capabilities.
        /// </summary>
        protected static IEnumerable<Capability> GetCachedCapabilities(RestV3Wrapper instance, string zkProxyUriBase)
        {
            // Returns null when the uri cannot be built, the fetch fails, or any exception is
            // thrown. Because failed results are not cached, the next caller retries the fetch.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            IEnumerable<Capability> capabilities = null;
            try
            {
                // identify the SF environment; the api control plane is chosen or defaoult, based on SF subdomain name
                // and any overrides in GlobalSyncPreferences.Provider.ControlPlaneOverrides
                Uri uri = null;
                if (!string.IsNullOrEmpty(zkProxyUriBase))
                {
                    trace.Log(string.Format("zkProxyUriBase: {0}", zkProxyUriBase));
                    // A relative or malformed value makes new Uri throw. The catch below logs the
                    // message and the method returns null.
                    uri = new Uri(zkProxyUriBase);
                }
                else
                {
                    var subdomainName = Settings.User.Subdomain;
                    var tld = Settings.User.Tld;
                    var controlPlaneZone = ControlPlaneCache.GetApiControlPlane(subdomainName, tld);
                    uri = new Uri($"https://{subdomainName}.{controlPlaneZone}/sf/v3");
                }

                // uri of the provider, even if it is the account provider. Even v2 zone proxy will now
                // handle requests to the account provider
                var cacheKey = $"{uri.Host.ToLower()}/{MeldaRixClient.GetProvider(uri).ToLower()}";

                // The lock spans the network fetch, so every caller, even one asking for a
                // different key, waits until an in-flight fetch completes.
                lock (ThreadLock)
                {
                    if (CapabilityCache.ContainsKey(cacheKey))
                    {
                        capabilities = CapabilityCache[cacheKey];
                    }
                    else
                    {
                        // Receives the raw zkProxyUriBase, which may be empty, not the uri built
                        // above. That uri serves only to form the cache key.
                        ApiResponse<CapabilitiesGetResponse> response = instance.GetCapabilities(zkProxyUriBase);
                        if (!response.IsError)
                        {
                            // ContainsKey was checked under the same lock, and this is the only
                            // place that adds entries, so TryAdd is expected to return true here.
                            var capSet = CapabilityCache.TryAdd(cacheKey, response.Value.Capabilities);
                            trace.Log(FunctionTraceLevel.Error, string.Format("Try to add v3 api capabilities to cache for cacheKey '{0}', result: {1}", cacheKey, capSet));
                            capabilities = response.Value.Capabilities;
                        }
                        else
                        {
                            trace.Error(string.Format("Error happened during an api call to get capabilities for {0}", uri));
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                trace.Error(string.Format("Error happened during an api call to get capabilities: {0}", ex.Message));
            }
            finally
            {
                trace.Exit();
            }

            return capabilities;
        }

        /// <summary>
        /// If the provider yields no api object, the response is an AuthFailed error and no request
        /// is sent. In both cases the status fields are overwritten before returning.
        /// </summary>
        private ApiResponse<SyncModel> ExecuteCall<ApiModel, SyncModel>(IApiCall<ApiModel, SyncModel> call) where ApiModel : class
        {
            var error = TryGetMeldaRixApi(out MeldaRixApi api);
            ApiResponse<SyncModel> response = error.Code == ApiErrorCode.None
                ? api.ExecuteCall(call)
                : ApiResponse.Err<SyncModel>(error);

            SetResponseValues(response);
            return response;
        }

        /// <summary>
        /// Same flow as the overload above, selected for transfer calls that implement
        /// ITransferApiCall.
        /// </summary>
        private ApiResponse<SyncModel> ExecuteCall<ApiModel, SyncModel>(ITransferApiCall<ApiModel, SyncModel> call) where ApiModel : class
        {
            var error = TryGetMeldaRixApi(out MeldaRixApi api);
            ApiResponse<SyncModel> response = error.Code == ApiErrorCode.None
                ? api.ExecuteCall(call)
                : ApiResponse.Err<SyncModel>(error);

            SetResponseValues(response);
            return response;
        }

        /// <summary>
        /// Untyped variant for calls that carry no result model. The error path and the status
        /// update match the other two overloads.
        /// </summary>
        private ApiResponse ExecuteCall(IApiCall call)
        {
            var error = TryGetMeldaRixApi(out MeldaRixApi api);
            ApiResponse response = error.Code == ApiErrorCode.None
                ? api.ExecuteCall(call)
                : ApiResponse.Err(error);

            SetResponseValues(response);
            return response;
        }

        /// <summary>
        /// Runs before every call. When a proxy uri is set, it registers redirection credentials
        /// for that uri on the api object each time one is obtained.
        /// </summary>
        private ApiError TryGetMeldaRixApi(out MeldaRixApi api)
        {
            if (!_sfApiProvider.TryGet(_apiUsage, out api))
            {
                return new ApiError() {Code = ApiErrorCode.AuthFailed};
            }

            if (!string.IsNullOrEmpty(_zkProxyUri))
            {
                api.AddCredentialsForRedirection(new Uri(_zkProxyUri));
            }

            return ApiError.None;
        }

        /// <summary>
        /// All four members are overwritten together, so a later call, including an id lookup,
        /// replaces the status an earlier one left.
        /// </summary>
        private void SetResponseValues(ApiResponse response)
        {
            Success = !response.IsError;
            ErrorCode = response.Error.CodeString;
            ErrorMessage = response.Error.Message;
            InnerException = response.Error.InnerException;
        }

        /// <summary>
        /// True for the reserved folder names, matched case-insensitively, and for 36-character
        /// strings that parse as a GUID once their first three characters are replaced with "000".
        /// For example, "fo123456-89ab-cdef-0123-456789abcdef" becomes
        /// "00023456-89ab-cdef-0123-456789abcdef", which parses, so it counts as an id. Null, empty
        /// and anything else count as paths.
        /// </summary>
        private bool IsMeldaRixId(string idOrPath)
        {
            bool isId = false;
            if (!String.IsNullOrEmpty(idOrPath))
            {
                idOrPath = idOrPath.ToLower();
                if (_magicSfIds.Contains(idOrPath))
                {
                    isId = true;
                }
                else if (idOrPath.Length == 36)
                {
                    // A parse failure is swallowed, so the string is simply treated as a path.
                    try
                    {
                        Guid guid = new Guid("000" + idOrPath.Substring(3));
                        isId = true;
                    }
                    catch
                    {

                    }
                }
            }
            return isId;
        }

        private string FormatPathSeparatorChar(string path)
        {
            // Separators are converted only when the path begins with a backslash: "\A\b.txt"
            // becomes "/A/b.txt", while "A\b.txt" is returned unchanged.
            if (path.StartsWith(@"\"))
            {
                return path.Replace('\\', '/');
            }

            return path;
        }

        /// <summary>
        /// An id is returned as is with a success status and no request. A path is looked up
        /// through GetItemInfo, and an empty string is returned if that fails. Callers must check
        /// Success, not the returned value.
        /// </summary>
        private string IdFromIdOrPath(string idOrPath)
        {
            bool path = !IsMeldaRixId(idOrPath);
            string id = string.Empty;
            if (path)
            {
                DirectoryEntry4 itemInfo = GetItemInfo(idOrPath);
                if (Success)
                {
                    id = itemInfo.ID;
                }
            }
            else
            {
                id = idOrPath;
                SetResponseValues(ApiResponse.Success());
            }
            return id;
        }

        #region v3 API already supports

        /// <summary>
        /// Stored in lower case because IsMeldaRixId lower-cases its input before the lookup. "top"
        /// and "allshared" are also the ids GetBreadcrumbs filters out.
        /// </summary>
        private static string[] _magicSfIds = { "box", "root", "vroot", "top", "myfolders", "allshared", "favorites", "connectors", "sharepointconnectors", "networkshareconnectors" };
        #endregion
    }
}

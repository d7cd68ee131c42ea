/*
 * Keeps a process-wide cache of server-reported capabilities keyed by host plus provider, and
 * answers feature questions about one OData object from that cache. A caller builds the service
 * for an object and awaits LoadAsync. LoadAsync fetches the capability feed through InnerLoadAsync
 * only when the cache entry is empty and the connection is up, then stores it with
 * AddOrUpdateCapabilities. Every Supports* query calls EnsureIsLoaded, so it throws until
 * LoadAsync has run. Copy and move checks go through SupportsScopedCapability and
 * ContainsDestination, which test the destination against a scoped capability's host and provider
 * list and fall back to the plain capability when no scoped one exists. Because the cache is
 * static, instances whose objects share a host and provider read and overwrite the same entry.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;

#endregion

namespace MeldaRix.Client.Core.Services
{
    public class CapabilityService
    {
        private readonly ICoreAppService appService;

        /// <summary>
        /// Keys come from GetProviderKey, which joins host and provider with no separator, so host
        /// "h" with provider "p" gives "hp". Each value is replaced whole by
        /// AddOrUpdateCapabilities and is never merged.
        /// </summary>
        public static ConcurrentDictionary<string, ImmutableDictionary<CapabilityName, Capability>> Capabilities { get; } = new ConcurrentDictionary<string, ImmutableDictionary<CapabilityName, Capability>>();

        /// <summary>
        /// LoadAsync sets this before its returned task completes, so a query made without awaiting
        /// sees whatever the cache holds at that moment.
        /// </summary>
        public virtual bool IsLoaded { get; protected set; }

        public ODataObject SourceObject { get; }

        public CapabilityService(ICoreAppService appService, ODataObject sourceObject)
        {
            this.appService = appService;
            this.SourceObject = sourceObject;
            // If another instance has already filled the shared entry for the same key, this
            // object counts as loaded with no fetch. A missing or empty entry leaves it unloaded.
            IsLoaded = GetCapabilities(sourceObject).Count > 0;
        }

        [Interceptor]
        public virtual Task LoadAsync()
        {
            // using a local task to return since even if we have already loaded we 
            // want to mark the service as being loaded
            var task = CompletedLoadTask;
            // The fetch happens only when the cached dictionary is empty and a connection exists.
            // Offline, the service is still marked loaded with an empty cache, so every Supports*
            // query returns false.
            if (GetCapabilities(SourceObject).Count == 0 && this.appService.ConnectionService.IsConnected())
            {
                task = InnerLoadAsync();
            }

            // This is set even when no fetch was started, so queries stop throwing after any call
            // to LoadAsync.
            this.IsLoaded = true;
            return task;
        }

        [Interceptor]
        protected async Task InnerLoadAsync()
        {
            // Without a provider, GetProviderKey would return null and nothing could be cached, so
            // the problem is reported and the method returns without throwing.
            if (this.SourceObject.GetProvider() == null)
            {
                // Throw and handle exception since there is no way to talk to the object we are trying to get capabilities about
                this.appService.ReportingService.HandledException(new NoProviderException(this.SourceObject.url));
                return;
            }

            try
            {
                var result = await GetCapabilitiesQuery(this.SourceObject, this.appService.MeldaRixClient).ExecuteAsync().ConfigureAwait(AppConfig.ContinueOnCapturedContext);
                if (result.Feed != null)
                {
                    // Entries whose name does not map to a CapabilityName value are dropped. A
                    // duplicate enum name makes ToImmutableDictionary throw, which the catch below
                    // reports, leaving the cached entry unchanged.
                    AddOrUpdateCapabilities(this.SourceObject, result.Feed.Where(x => x.Name.Enum.HasValue).ToImmutableDictionary(x => x.Name.Enum.GetValueOrDefault()));
                }
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so the returned task completes normally and
                // the cache keeps its earlier content.
                this.appService.ReportingService.HandledException(ex);
            }
        }

        public Uri GetObjectUri()
        {
            return this.SourceObject.url;
        }

        [Obsolete("Use SupportsShareSend or SupportsGetSendLink instead.")]
        public virtual bool SupportsSharing()
        {
            EnsureIsLoaded();
            var capabilities = GetCapabilities(SourceObject);
            // True when either Sharing or GetSendLink is present.
            return capabilities.ContainsKey(CapabilityName.Sharing) || capabilities.ContainsKey(CapabilityName.GetSendLink);
        }

        public virtual bool SupportsSharingSend()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.Sharing_Send);
        }

        public virtual bool SupportsSharingRequest()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.Sharing_Request);
        }

        public virtual bool SupportsGetSendLink()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.GetSendLink);
        }

        public virtual bool SupportsDirectSendLink()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.DirectSendLink);
        }

        public virtual bool SupportsGetRequestLink()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.GetRequestLink);
        }

        public virtual bool SupportsCheckOut()
        {
            EnsureIsLoaded();
            var capabilities = GetCapabilities(SourceObject);
            // Both CheckIn and CheckOut must be present. Either one alone gives false.
            return capabilities.ContainsKey(CapabilityName.CheckIn) && capabilities.ContainsKey(CapabilityName.CheckOut);
        }

        public virtual bool SupportsMove(Uri destination = null, bool includePassthroughFolders = false)
        {
            bool _;
            // The fallback flag is discarded because move has no extra provider rule, unlike
            // SupportsCopy.
            return SupportsScopedCapability(CapabilityName.MoveSpec, CapabilityName.Move, out _, destination, includePassthroughFolders);
        }

        public virtual bool SupportsDescription()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.Description);
        }

        public virtual bool SupportsNote()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.Note);
        }

        public virtual bool SupportsFavorites(ODataObject target = null)
        {
            EnsureIsLoaded();

            Capability favorites;
            if (GetCapabilities(SourceObject).TryGetValue(CapabilityName.Favorites, out favorites))
            {
                // With no target, the mere presence of the Favorites capability is enough.
                if (target == null)
                {
                    return true;
                }

                // An empty or missing type list means only plain folders qualify. Symbolic links
                // are excluded even though they also pass the Folder type test.
                if (favorites.SupportedDataTypes.IsNullOrEmpty())
                {
                    return target is Folder && !(target is SymbolicLink);
                }

                // True if any listed type name matches the target. For the list ["File","Note"], a
                // File target gives true and a Folder target gives false. Unknown names never
                // match.
                return favorites.SupportedDataTypes.Any(i =>
                {
                    switch (i)
                    {
                        case "Folder":
                            return target is Folder && !(target is SymbolicLink);

                        case "SymbolicLink":
                            return target is SymbolicLink;

                        case "Link":
                            return target is MeldaRix.Api.Client.Models.Link;

                        case "Note":
                            return target is Note;

                        case "File":
                            return target is MeldaRix.Api.Client.Models.File;

                        default:
                            return false;
                    }
                });
            }

            return false;
        }

        public virtual bool SupportsFileLock()
        {
            EnsureIsLoaded();
            var capabilities = GetCapabilities(SourceObject);
            // Either lock kind is enough.
            return capabilities.ContainsKey(CapabilityName.ExclusiveLock) || capabilities.ContainsKey(CapabilityName.SharedLock);
        }

        public virtual bool SupportsRightSignature()
        {
            EnsureIsLoaded();
            var capabilities = GetCapabilities(SourceObject);
            return capabilities.ContainsKey(CapabilityName.RightSignature) || capabilities.ContainsKey(CapabilityName.ESign);
        }

        public virtual bool SupportsBulkDelete()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.BulkDelete);
        }

        public virtual bool SupportsUpload()
        {
            EnsureIsLoaded();
            var capabilities = GetCapabilities(SourceObject);
            // Either Upload or MultipartUpload is enough.
            return capabilities.ContainsKey(CapabilityName.Upload) || capabilities.ContainsKey(CapabilityName.MultipartUpload);
        }

        public virtual bool SupportsWorkflows()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.Workflow);
        }

        public virtual bool SupportsRename()
        {
            EnsureIsLoaded();
            return GetCapabilities(SourceObject).ContainsKey(CapabilityName.RenameSpec);
        }

        public virtual bool SupportsCopy(Uri destination = null, bool includePassthroughFolders = false)
        {
            bool usedFallback;
            var supports = SupportsScopedCapability(CapabilityName.CopySpec, CapabilityName.Copy, out usedFallback,
                destination, includePassthroughFolders);
            // The extra rule applies only when no CopySpec existed and the plain Copy capability
            // was used. For example, a source whose provider is "sf" or is a personal cloud or
            // Office 365 connector can copy only to a destination whose provider is "sf". Other
            // sources keep the fallback result.
            if (supports && usedFallback)
            {
                if (destination == null)
                {
                    return true;
                }

                var source = SourceObject.GetProvider();
                var dest = MeldaRixClient.GetProvider(destination);
                if (EqualsIgnoreCase(source, "sf")
                    || Providers.IsPersonalCloudConnector(source)
                    || Providers.IsOffice365Connector(source))
                {
                    return EqualsIgnoreCase(dest,"sf");
                }
            }
            return supports;
        }

        /// <summary>
        /// Similar to SupportsCopy or SupportsMove, except if the request is scoped and it is not scoped to
        /// the provided destination, exit out as soon as the request is determined, no fallback is needed.
        /// </summary>
        /// <param name="destination">The destination uri.</param>
        /// <param name="includePassthroughFolders">Whether or not to include * and $custom$ endpoints in checks.</param>
        /// <param name="scoped">The scoped capability to look up first.</param>
        /// <param name="fallback">The fallback capability to look up if the scoped capability is not available.</param>
        /// <param name="usedFallback">If the fallback is used, true is set, otherwise false is set.</param>
        /// <returns>
        /// If the scoped capability (scoped) exists, true is returned only incase the destination is defined
        /// within the scoped capability or if no destination exists.
        /// If the scoped capability does not exist, a look up is made for a capability (fallback) and the value is returned.
        /// </returns>
        private bool SupportsScopedCapability(CapabilityName scoped, CapabilityName fallback, out bool usedFallback, Uri destination = null, bool includePassthroughFolders = false)
        {
            // Assigned first so the out value is defined on every return path.
            usedFallback = false;
            EnsureIsLoaded();

            var capabilities = GetCapabilities(SourceObject);
            Capability scopedCapability;
            if (!capabilities.TryGetValue(scoped, out scopedCapability))
            {
                usedFallback = true;
                return capabilities.ContainsKey(fallback);
            }

            // A scoped capability with no scope list, or a call with no destination, counts as
            // unrestricted support.
            if (scopedCapability.ScopedHostsAndProviders == null
                || destination == null)
            {
                return true;
            }

            return ContainsDestination(scopedCapability, SourceObject.url, destination, includePassthroughFolders);
        }

        private bool ContainsDestination(Capability capability, Uri source, [NotNull] Uri destination, bool includePassthroughFolders = false)
        {
            var sourceProvider = MeldaRixClient.GetProvider(source);
            var sourceScope = string.Format("{0}://{1}/{2}", source.Scheme, source.Host, sourceProvider);
            var destId = destination.ToString().ParseIdFromUri();
            var destProvider = MeldaRixClient.GetProvider(destination);

            // If no id can be parsed from the destination, the error is logged and the destination
            // is treated as unsupported.
            if (destId == null)
            {
                this.appService.LoggingService.Error(string.Format("Could not parse id from '{0}' for capability '{1}'", destination, capability.Name));
                return false;
            }

            if (includePassthroughFolders)
            {
                // Favorites and passthrough folders carry no capabilities from the server,
                // so they are assumed to support move/copy.
                if (EqualsIgnoreCase(destId, "favorites"))
                {
                    return true;
                }

                // Custom connector group ids are also accepted without consulting the scopes.
                if (ConnectorGroups.IsCustomGroup(destId))
                {
                    return true;
                }
            }

            IEnumerable<string> scopes = capability.ScopedHostsAndProviders;
            // Concat yields a new sequence, so the capability's own scope list is left unmodified.
            if (includePassthroughFolders && string.Equals(sourceProvider, "proxyservice", StringComparison.OrdinalIgnoreCase))
            {
                scopes = scopes.Concat(SFProvider);
            }

            if (includePassthroughFolders && CoreUtils.IsConnectorGroup(destId))
            {
                // Drops the first two characters of the group id and uses the rest as the provider
                // compared against each scope.
                destProvider = destId.Substring(2);
                foreach (var scope in scopes)
                {
                    // In this branch the "sf" scope never matches, including the one appended for
                    // proxyservice sources above.
                    if (scope == "sf")
                    {
                        continue;
                    }
                    if (scope == "self")
                    {
                        if (EqualsIgnoreCase(sourceProvider, destProvider))
                        {
                            return true;
                        }
                        continue;
                    }
                    Uri scopeUri;
                    // Absolute scope URIs are compared by their provider. Relative or unparsable
                    // entries are skipped.
                    if (Uri.TryCreate(scope, UriKind.Absolute, out scopeUri) && EqualsIgnoreCase(MeldaRixClient.GetProvider(scopeUri), destProvider))
                    {
                        return true;
                    }
                }
                // A connector-group destination never reaches the general loop below.
                return false;
            }

            var destScope = String.Format("{0}://{1}/{2}", destination.Scheme, destination.Host, destProvider);
            foreach (var scope in scopes)
            {
                // NOTE: We handle relative paths in this order first, there are some cases where the server (SimpleProxyService)
                // sends us only relative scopes that look like https://host/simpleproxyservice, not https://host/simpleproxyservice/sf
                // so it will fall into the last condition.
                if (scope == "self" && sourceScope == destScope)
                {
                    return true;
                }

                if (scope == "sf" && EqualsIgnoreCase(destProvider, "sf"))
                {
                    return true;
                }

                // Plain prefix test on the full destination string, using the default
                // culture-sensitive and case-sensitive comparison.
                if (destination.ToString().StartsWith(scope))
                {
                    return true;
                }
            }

            // No scope matched the destination.
            return false;
        }

        private static bool EqualsIgnoreCase(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        private void EnsureIsLoaded()
        {
            if (!this.IsLoaded)
            {
                // Guards every Supports* query so that a result is never computed from a cache
                // that LoadAsync has not had a chance to fill.
                throw new InvalidOperationException("You must call LoadAsync first");
            }
        }

        private static Api.Client.Requests.IQuery<ODataFeed<Capability>> GetCapabilitiesQuery(ODataObject oDataObject, Api.Client.IMeldaRixClient meldaRixClient)
        {
            // NOTE: The toplevel folders and symlinks can redirect to a new baseuri.
            var folder = oDataObject as Folder;
            var query = meldaRixClient.Capabilities.Get();
            // The order matters. A redirected folder with remote children uses its redirection
            // even if it is also a symbolic link. Any other symbolic link uses its Link target.
            // All other objects use their own url.
            if (folder != null)
            {
                if (folder.HasRemoteChildren.GetValueOrDefault() && folder.Redirection != null)
                {
                    return query.WithBaseUri(folder.Redirection.Uri);
                }
                if (folder is SymbolicLink)
                {
                    return query.WithBaseUri((folder as SymbolicLink).Link);
                }
            }

            return query.WithBaseUri(oDataObject.url);
        }

        public static ImmutableDictionary<CapabilityName, Capability> GetCapabilities(ODataObject oDataObject)
        {
            var key = GetProviderKey(oDataObject);
            // A null key returns a fresh empty dictionary that is not stored, so objects without a
            // provider always look unloaded and unsupported.
            if (key == null)
            {
                return ImmutableDictionary.Create<CapabilityName, Capability>();
            }
            // GetOrAdd stores an empty dictionary under a new key, and later lookups for that key
            // reuse it until a load replaces it.
            return Capabilities.GetOrAdd(key, ImmutableDictionary.Create<CapabilityName, Capability>());
        }

        public static void AddOrUpdateCapabilities(ODataObject oDataObject, ImmutableDictionary<CapabilityName, Capability> capabilities)
        {
            var key = GetProviderKey(oDataObject);
            if (key == null)
            {
                // Capabilities for an object with no provider are silently discarded.
                return;
            }
            Capabilities[key] = capabilities;
        }

        private static string GetProviderKey(ODataObject oDataObject)
        {
            var provider = oDataObject.GetProvider();
            if (provider == null)
            {
                return null;
            }

            var endpoint = oDataObject.GetEndpointUri();
            // The endpoint's host is preferred over the object's url host, so objects reached
            // through the same endpoint share one cache entry.
            return (endpoint?.Host ?? oDataObject.url.Host) + provider;
        }

        /// <summary>
        /// A single shared completed task, returned when LoadAsync has nothing to fetch.
        /// </summary>
        private static readonly Task CompletedLoadTask = Task.FromResult(0);
        /// <summary>
        /// Appended to the scope list for proxyservice sources in ContainsDestination.
        /// </summary>
        private static readonly string[] SFProvider = { "sf" };
    }
}

/*
 * Answers whether versioning is enabled for a folder by loading the flag from the server through a
 * keyed cache and reusing it across calls. The cache is built with GetFolderVersioningEnabled as
 * its loader, which runs the folder call synchronously and wraps the answer in a completed task.
 * Both public getters pass the same seven-day span but different second spans, and they fall back
 * to opposite answers when the lookup throws.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using MeldaRix.Api.Client.Models;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using Cache = SyncCommon.Utils.Cache<string, bool>;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class FolderVersioningEnabledCache
    {
        private Cache cache;
        private readonly IMeldaRixApiProvider _sfApiProvider;

        public FolderVersioningEnabledCache(IMeldaRixApiProvider sfApiProvider)
        {
            cache = new Cache(GetFolderVersioningEnabled);
            _sfApiProvider = sfApiProvider;
        }

        public bool GetForConflictResolution(string folderId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            try
            {
                // .Result blocks until the value is available, and any failure from the loader or
                // the cache lands in the catch below.
                return cache.Get(folderId, TimeSpan.FromDays(7), TimeSpan.FromSeconds(10)).Result;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                // Conflict resolution falls back to treating versioning as off.
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        public bool GetForContextMenu(string folderId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            try
            {
                return cache.Get(folderId, TimeSpan.FromDays(7), TimeSpan.Zero).Result;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return true; // assume enabled on exception so all people that should use versioning will always get it
            }
            finally
            {
                trace.Exit();
            }
        }

        private Task<bool> GetFolderVersioningEnabled(string folderId)
        {
            ApiResponse<FolderGetVersionEnabledResponse> response =
                GetSfApi().ExecuteCall(new FolderGetVersionEnabledCall { FolderId = folderId });
            if (response.IsError)
            {
                throw new Exception("Folder get API call failed: " + response.Error.CodeString);
            }

            return Task.FromResult(response.Value.VersioningEnabled);
        }

        private MeldaRixApi GetSfApi()
        {
            MeldaRixApi sfApi;
            // Throws when no API instance is available for this usage, and the getters' catch
            // blocks turn that into their fallback value.
            if (!_sfApiProvider.TryGet(ApiUsage.Other, out sfApi))
            {
                throw new Exception("Not authenticated");
            }
            return sfApi;
        }
    }
}

/*
 * Resolves a local path inside a sync job to its remote DirectoryEntry4 item. It first looks up
 * the item's remote ID in the local prime database and fetches the item by that ID. If that fails,
 * or the fetched name no longer matches, it resolves the parent's remote ID, from the prime
 * database or by translating the local path into a remote path, and searches the parent's listing
 * by name. Every remote call goes through APIHelper.Invoke and its Success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Obrotro.MeldaRix.Services;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    class ByPathGetter
    {
        /// <summary>
        /// Remote paths use '/' regardless of the local directory separator.
        /// </summary>
        private const char SfPathSeparator = '/';

        private APIHelper api;
        private PrimeStorageRoot primeRoot;
        private string jobLocalPath;
        private string jobSfPath;

        public ByPathGetter(APIHelper api, PrimeStorageRoot primeRoot, string jobLocalPath, string jobSfPath)
        {
            this.api = api;
            this.primeRoot = primeRoot;
            this.jobLocalPath = jobLocalPath;
            this.jobSfPath = jobSfPath;
        }

        /// <summary>
        /// Returns true only when an item was actually found; the parent ID is discarded.
        /// </summary>
        public bool TryGetItem(string localPath, out DirectoryEntry4 remoteItem)
        {
            string _;
            TryGetItemOrParentID(localPath, out remoteItem, out _);
            return remoteItem != null;
        }

        /// <summary>
        /// Returns true with a null remoteItem when the parent was resolved but has no child with
        /// that name, leaving parentID usable by the caller. Returns false when the child listing
        /// fails, and false with an empty parentID when neither the item nor its parent could be
        /// resolved.
        /// </summary>
        public bool TryGetItemOrParentID(string localPath, out DirectoryEntry4 remoteItem, out string parentID)
        {
            string localName = Path.GetFileName(localPath);
            if (TryGetWithPrime(localPath, out remoteItem)
                && remoteItem != null
                && SameName(remoteItem, localName))
            {
                parentID = remoteItem.ParentID;
                return true;
            }

            // Check the parent

            string localParentPath = Path.GetDirectoryName(localPath);
            if (TryGetRemoteIDFromPrime(localParentPath, out parentID)
                || TryGetByPath(localParentPath, out parentID))
            {
                IEnumerable<DirectoryEntry4> children;
                if (!TryGetChildren(parentID, out children))
                {
                    return false;
                }

                // SingleOrDefault yields null when no child has the local name.
                remoteItem = children
                    .SingleOrDefault(child => SameName(child, localName));
                return true;
            }

            remoteItem = null;
            parentID = "";
            return false;
        }

        private bool TryGetWithPrime(string localPath, out DirectoryEntry4 itemOut)
        {
            DirectoryEntry4 item = itemOut = null;
            string remoteID;
            if (!TryGetRemoteIDFromPrime(localPath, out remoteID))
            {
                return false;
            }

            // Success reports only whether the call completed; a successful call can still leave
            // item null, which the caller checks.
            api.Invoke(() =>
            {
                item = api.API.GetItemInfoByID(remoteID);
            });

            itemOut = item;
            return api.Success;
        }

        private bool TryGetRemoteIDFromPrime(string localPath, out string remoteID)
        {
            var prime = primeRoot.Select<SfPrimeFileSystemEntry>(localPath);

            remoteID = prime?.ID;
            return prime != null;
        }

        private bool TryGetByPath(string localPath, out string remoteID)
        {
            if(string.IsNullOrEmpty(jobSfPath))
            {
                remoteID = "";
                return false;
            }

            DirectoryEntry4 item = null;

            // Assumes localPath starts with jobLocalPath. Example: jobLocalPath C:\Job and
            // localPath C:\Job\Docs\Q1 give relLocalPath Docs/Q1 and sfPath jobSfPath/Docs/Q1. If
            // localPath equals jobLocalPath, the relative part is empty and sfPath is jobSfPath
            // itself.
            string relLocalPath = localPath.Remove(0, jobLocalPath.Length).Trim(Path.DirectorySeparatorChar)
                .Replace(Path.DirectorySeparatorChar, SfPathSeparator);
            string sfPath = relLocalPath.Length > 0
                ? $"{jobSfPath}{SfPathSeparator}{relLocalPath}"
                : jobSfPath;

            api.Invoke(() =>
            {
                item = api.API.GetItemInfo(sfPath);
            });

            remoteID = item?.ID;
            return api.Success;
        }

        private bool TryGetChildren(string parentID, out IEnumerable<DirectoryEntry4> childrenOut)
        {
            IEnumerable<DirectoryEntry4> children = childrenOut = null;
            api.Invoke(() =>
            {
                // The first entry returned by GetDirectory is the folder itself, so it is skipped;
                // Skip is lazy, so the sequence is enumerated later by the caller.
                children = api.API.GetDirectory(parentID, false, false)
                    .Skip(1); // skip the parent
            });
            childrenOut = children;
            return api.Success;
        }

        private bool SameName(DirectoryEntry4 remoteItem, string localName)
        {
            return remoteItem.FileName.LocalFileNamesEqual(localName);
        }
    }
}

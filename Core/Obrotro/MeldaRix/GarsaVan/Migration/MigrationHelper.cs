/*
 * Reads, from SyncCommon settings, the per-root values the migration works with: the current local
 * folder path, plus the old local name and new remote name recorded for Personal, Shared or
 * Favorites. GetFileOrFolderName reduces a path to its last segment so it can be compared with
 * remote folder names. Each lookup returns null for a root type other than those three.
 */
using System;
using JalvaRa.API;
using System.IO;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal static class MigrationHelper
    {
        /// <summary>
        /// Current configured path of the root's local folder, not a value recorded for migration.
        /// </summary>
        internal static string GetLocalFolderPathFromRegistry(RootFolderType rootType)
        {
            String localFolderPath = null;
            switch (rootType)
            {
                case RootFolderType.Personal: localFolderPath = SyncCommon.Settings.Settings.Folders.Personal;
                    break;
                case RootFolderType.Shared: localFolderPath = SyncCommon.Settings.Settings.Folders.Shared;
                    break;
                case RootFolderType.Favorites: localFolderPath = SyncCommon.Settings.Settings.Folders.Favorites;
                    break;
            }
            return localFolderPath;
        }

        /// <summary>
        /// Local name stored when the remote rename was detected; JobRootToMigrate checks that the
        /// current folder name still matches it.
        /// </summary>
        internal static string GetOldLocalFolderNameFromRegistry(RootFolderType rootType)
        {
            String oldLocalFolderName = null;
            switch (rootType)
            {
                case RootFolderType.Personal:
                    oldLocalFolderName = SyncCommon.Settings.Settings.Migration.LocalPersonalFolderName;
                    break;
                case RootFolderType.Shared:
                    oldLocalFolderName = SyncCommon.Settings.Settings.Migration.LocalSharedFolderName;
                    break;
                case RootFolderType.Favorites:
                    oldLocalFolderName = SyncCommon.Settings.Settings.Migration.LocalFavoritesFolderName;
                    break;
            }
            return oldLocalFolderName;
        }

        /// <summary>
        /// A null or empty result tells JobRootToMigrate.GetJobRoot that this root has no rename to
        /// apply.
        /// </summary>
        internal static string GetNewRemoteFolderNameFromRegistry(RootFolderType rootType)
        {
            String newRemoteFolderName = null;
            switch (rootType)
            {
                case RootFolderType.Personal:
                    newRemoteFolderName = SyncCommon.Settings.Settings.Migration.RemotePersonalFolderName;
                    break;
                case RootFolderType.Shared:
                    newRemoteFolderName = SyncCommon.Settings.Settings.Migration.RemoteSharedFolderName;
                    break;
                case RootFolderType.Favorites:
                    newRemoteFolderName = SyncCommon.Settings.Settings.Migration.RemoteFavoritesFolderName;
                    break;
            }
            return newRemoteFolderName;
        }

        /// <summary>
        /// Trailing separators are trimmed first because Path.GetFileName returns an empty string
        /// for a path that ends in one; for example, C:\Sync\Personal\ gives Personal. Null or
        /// empty input gives null.
        /// </summary>
        internal static String GetFileOrFolderName(String path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            }
            return null;
        }
    }
}

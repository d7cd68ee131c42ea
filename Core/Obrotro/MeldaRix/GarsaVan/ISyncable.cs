/*
 * Contract for synchronizing a folder tree: one full Synchronize pass, plus handlers for a single
 * file update, a rename, a prime deletion and a Mac folder change, each returning an SfResult.
 */
using System.Collections.Concurrent;

using RemoteFile = SfApiV3.File;

namespace Obrotro.MeldaRix.GarsaVan
{
    using SyncCommon.Utils;
    using OsContext = AppConfiguration;
    using SyncEngine = JalvaRa.SyncEngine;
    using TempStorage = SyncService.AppConfiguration;

    interface ISyncable
    {
        /// <summary>
        /// All three flags default to false, so a plain call uses none of these options.
        /// </summary>
        SyncEngine.SfResult Synchronize(bool bMacFileChange = false, bool bCloudCheckOptimization = false, bool reportNewFileAsMissedEnsEvent = false);
        SyncEngine.SfResult OnUpdateFile(string fullPath, bool created = false, bool deleted = false);
        SyncEngine.SfResult OnRenameFile(string oldPath, string newPath);
        SyncEngine.SfResult OnPrimeDeleted(string primePath);
        SyncEngine.SfResult OnMacFolderChanged(string fullPath);
    }
}

/*
 * Supplies extra SQLite connection string options as a single string.
 */
using System;
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Settings = SyncCommon.Settings.Settings;

namespace SyncService.OS
{
    interface ISqliteConfiguration
    {
        String AdditionalConnectionStringOptions { get; }
    }
}

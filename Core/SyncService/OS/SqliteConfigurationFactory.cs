/*
 * Returns the platform's shared ISqliteConfiguration singleton: the Mono one when SFSUtils.IsMono
 * is true and the Windows one otherwise.
 */
using SyncService.OS.Windows;
using SyncService.OS.Mono;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace SyncService.OS
{
    internal class SqliteConfigurationFactory
    {
        internal static ISqliteConfiguration GetInstance()
        {
            if (SFSUtils.IsMono)
            {
                return Mono.SqliteConfiguration.Instance;
            }
            else
            {
                return Windows.SqliteConfiguration.Instance; 
            }
        }
    }
}

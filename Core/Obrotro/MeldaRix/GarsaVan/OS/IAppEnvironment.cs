/*
 * Contract that supplies, each as a string, the application configuration path, a legacy
 * configuration path and the default log path.
 */
using SyncCommon;
using System.Security;

using Settings = SyncCommon.Settings.Settings;
using Win32Registry = Microsoft.Win32.Registry;
using Win32RegistryKey = Microsoft.Win32.RegistryKey;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    interface IAppEnvironment
    {
        string GetLegacyApplicationConfigPath();
        string GetApplicationConfigPath();
        string GetDefaultLogPath();
    }
}

using System;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.OS.Mono
{
    /// <summary>
    /// PowerModeChanged is never raised, and Dispose has nothing to release.
    /// </summary>
    public class PowerModeEvent : IPowerModeEvent
    {
        public event PowerModeChangeEventHandler PowerModeChanged;
        public void Dispose() { }
    }


    /// <summary>
    /// Each path replaces every ".config" in the application data folder with a Library subfolder.
    /// For example, "/home/u/.config" becomes "/home/u/Library/Logs".
    /// </summary>
    internal class AppEnvironment : IAppEnvironment
    {
        public string GetLegacyApplicationConfigPath()
        {
            // The legacy config path is the same as the default log path.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace(".config", "Library/Logs");
        }

        public string GetApplicationConfigPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace(".config", "Library/Application Support");
        }

        public string GetDefaultLogPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace(".config", "Library/Logs");
        }
    }
}

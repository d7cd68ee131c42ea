/*
 * Windows versions of the power and environment services. PowerModeEvent subscribes to the static
 * SystemEvents.PowerModeChanged when it is built and passes on only Suspend and Resume, as a
 * single flag. Dispose removes that subscription. AppEnvironment maps each path to a special
 * folder.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.MeldaRix.GarsaVan.OS.Windows
{
    /// <summary>
    /// Raises PowerModeChanged on suspend and resume, from the system's power events.
    /// </summary>
    public class PowerModeEvent : IPowerModeEvent
    {
        public event PowerModeChangeEventHandler PowerModeChanged;

        /// <summary>
        /// SystemEvents.PowerModeChanged is static, so its handler keeps this instance reachable
        /// until Dispose removes it.
        /// </summary>
        public PowerModeEvent()
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Other modes, such as StatusChange, are dropped and raise nothing.
            if (e.Mode == PowerModes.Suspend || e.Mode == PowerModes.Resume)
            {
                PowerModeChanged?.Invoke(this, new PowerModeChangeEventArgs { Suspending = e.Mode == PowerModes.Suspend });
            }
        }

        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
    }

    /// <summary>
    /// Settings live in the roaming application data folder, logs in the local one.
    /// </summary>
    internal class AppEnvironment : IAppEnvironment
    {
        public string GetLegacyApplicationConfigPath()
        {
            // The legacy config path and the default log path are the same local folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public string GetApplicationConfigPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public string GetDefaultLogPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}

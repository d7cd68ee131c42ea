/*
 * Reads the .NET Framework 4.x release number from the 32-bit view of the local-machine registry
 * and maps it to a Version, keeping the result in a static field for later reads.
 */
using System;
using Microsoft.Win32;

namespace SyncUpdateService
{
    public static class DotNetVersion
    {
        private static readonly Version DefaultVersion = new Version(0, 0, 0, 0);

        private const string Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
        private static Version _installed;
        public static Version Installed
        {
            get
            {
                // The registry is queried on the first read only; after that the cached Version is
                // returned.
                return _installed ?? (_installed = GetInstalledVersion());
            }
        }

        private static Version GetInstalledVersion()
        { 
            using(RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(Key))
            {
                object value = ndpKey?.GetValue("Release");

                if (value == null)
                {
                    return DefaultVersion;
                }

				int fwVersion = (int)value;

				// Thresholds are tested from highest to lowest, so the first match wins: 394802
				// gives 4.6.2 and 394300 gives 4.6.1. A missing key or value gives 0.0.0.0.
				if (fwVersion >= 460798)
				{
					return new Version(4, 7, 0, 0);
				}

				if (fwVersion >= 394802)
				{
					return new Version(4, 6, 2, 0);
				}

				if (fwVersion >= 394254)
				{
					return new Version(4, 6, 1, 0);
				}

				if (fwVersion >= 393295)
				{
					return new Version(4, 6, 0, 0);
				}

				if (fwVersion >= 379893)
				{
					return new Version(4, 5, 2, 0);
				}

				if (fwVersion >= 378675)
				{
					return new Version(4, 5, 1, 0);
				}

				if (fwVersion >= 378389)
				{
					return new Version(4, 5, 0, 0);
				}

				return DefaultVersion;
			}
		}
    }
}

/*
 * Passes through to System.Environment so callers can swap it for a test double. Both OS checks
 * are at-least comparisons, not exact matches: a reported version of 10.0 makes IsWindows7 and
 * IsWindows10 both true.
 */
using System;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class EnvironmentWrapper : IEnvironmentWrapper
    {
        public bool IsWindows7
        {
            get
            {
                var win7Version = new Version(6, 1);
                return Environment.OSVersion.Version >= win7Version;

            }
        }

        public bool IsWindows10
        {
            get
            {
                var win10Version = new Version(10, 0);
                return Environment.OSVersion.Version >= win10Version;

            }
        }

        public string GetEnvironmentVariable(string variable)
        {
            return Environment.GetEnvironmentVariable(variable);
        }

        public string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }
}

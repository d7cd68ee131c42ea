/*
 * Exposes Windows 7 and 10 checks, environment variable lookup and special folder paths through
 * one interface.
 */
using System;

namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface IEnvironmentWrapper
    {
        bool IsWindows7 { get; }

        bool IsWindows10 { get; }

        string GetEnvironmentVariable(string variable);

        string GetFolderPath(Environment.SpecialFolder folder);
    }
}

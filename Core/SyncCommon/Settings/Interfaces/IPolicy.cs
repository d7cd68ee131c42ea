/*
 * Contract exposing whether excluded file extensions apply and returning their list.
 */
using System.Collections.Generic;

namespace SyncCommon.Settings.Interfaces
{
    public interface IPolicy
    {
        bool IsExcludedFileExtEnabled { get; }
        List<string> GetExcludedFileExt();
    }
}

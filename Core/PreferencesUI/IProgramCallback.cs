/*
 * Declares host-supplied operations: removing a file or folder, setting cloud storage from a sync
 * job, and reading a path-length limit and a version.
 */
using System.Windows;
using SyncEngineDirectAPI;

namespace PreferencesUI
{
    public interface IProgramCallback
    {
        /// <summary>
        /// The folder flag marks whether fullFileName names a directory rather than a file.
        /// </summary>
        bool MoveFileToRecycleBinOrDelete(string fullFileName, bool folder);
        void SetCloudStorage(SyncJobModel mainJob);
        int MaxFolderDestinationPathLength { get; }
        string ApplicationVersion { get; }
    }
}

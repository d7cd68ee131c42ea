using System.Diagnostics;
using SyncCommon.Settings;

namespace Obrotro.MeldaRixSync.Monitor.Utils
{
    class CommonUtils
    {
        /// <summary>
        /// True when no root location is stored. The root location is the marker that the move to
        /// the new folder structure was done.
        /// </summary>
        public static bool IsMigrationToNewFolderStructureNeeded()
        {
            // Check if the root location key exists. This is the first key that's written
            // after the migration to new folder structure.

            // a bad auth state could have written the jobs list. Also some users might have an older version of WinSync that wrote logs and jobs in new folder structure even without running 
            // the migration wizard, but root location key wasn't written then.
            var key = Settings.Folders.RootLocation;
            if (string.IsNullOrEmpty(key))
            {
                Trace.WriteLine("IsMigrationToNewFolderStructureNeeded::Root location key does not exist, returning true");
                return true;
            }
            else
            {
                Trace.WriteLine("IsMigrationToNewFolderStructureNeeded::Root location key exists, returning false");
            }
            return false;
        }
    }
}

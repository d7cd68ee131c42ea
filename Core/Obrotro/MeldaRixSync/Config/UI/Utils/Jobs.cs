using System.Linq;
using JalvaRa.API;
using SyncEngineDirectAPI;

namespace Obrotro.MeldaRixSync.Config.UI.Utils {
    public static class Jobs {
        /// <summary>
        /// The engine's job of the user's home folder, or null (and false) when there is none.
        /// </summary>
        public static bool GetHomeJobForApp(DirectAPI directApi, out SyncJobModel homeJob) {
            homeJob = directApi.GetSyncJobs().FirstOrDefault(job => job.FolderType == RootFolderType.Personal);
            return homeJob != null;
        }
    }
}

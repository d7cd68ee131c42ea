using JalvaRa.API;
using Obrotro.MeldaRixSync.UI.Utilities;
using PreferencesUI;
using SyncEngineDirectAPI;

namespace Obrotro.MeldaRixSync.Config.UI {
    /// <summary>
    /// What the preferences screen asks of the program, answered by Helper and the Office
    /// cloud-storage registration.
    /// </summary>
    public class ProgramCallback : IProgramCallback {
        public bool MoveFileToRecycleBinOrDelete(string fullFileName, bool folder) {
            return Helper.MoveFileToRecycleBinOrDelete(fullFileName, folder);
        }

        public void SetCloudStorage(SyncJobModel mainJob) {
            OfficeCloudStorage.SetCloudStorage(mainJob);
        }

        public int MaxFolderDestinationPathLength => Helper.MaxFolderDestinationPathLength;

        public string ApplicationVersion => Tool.GetVersionString();
    }
}

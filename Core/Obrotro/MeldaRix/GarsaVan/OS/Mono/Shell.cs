using System.Reflection;
using JalvaRa.SyncEngine;
using System.IO;
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.Interop.Mono;
using JalvaRa.Diagnostics;
using Obrotro.MeldaRix.GarsaVan.Overlays;

namespace Obrotro.MeldaRix.GarsaVan.OS.Mono
{
    internal class Shell : IShell, IOverlayNotifier
    {
        /// <summary>
        /// Explicitly call this whenepver a 
        /// file was deleted to notify shell
        /// </summary>
        /// <param name="fullFileName"></param>
        public void NotifyShellOfFileDelete(string fullFileName)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            trace.Log("Not implemented.");
        }

        /// <summary>
        /// Explicitly call this to notify shell of file Change
        /// </summary>
        /// <param name="fullFileName"></param>
        public void NotifyShellOfFileChange(string fullFileName, SfFileState newState)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            // The state goes across as its integer value, so the receiver must use the same
            // SfFileState numbering. Only a successful post is logged. A failed post is neither
            // logged nor reported to the caller.
            if (SFFileMon.SfPostFileStateChangeToDistributedNotificationCenter(fullFileName, (int)newState) == SfResult.sf_result_ok)
            {
                trace.Log("notify Finder file: {0} change to new state {1}", fullFileName, newState);
            }
            trace.Exit();
        }

        /// <summary>
        /// Explicitly call this to notify shell of folder rename
        /// </summary>
        /// <param name="oldFullFolderName"></param>
        /// <param name="newFullFolderName"></param>
        public void NotifyShellOfFolderRename(string oldFullFolderName, string newFullFolderName)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            trace.Log("Not implemented.");
        }

        /// <summary>
        /// Move a file to the recycle bin or delete in case the recycle bin not available
        /// </summary>
        /// <param name="fullFileName">The file to delete/move to recycle bin</param>
        /// <param name="folder">true if the param is for a folder</param>
        /// <returns>sf_ok if succeeded</returns>
        public SfResult MoveFileToRecycleBinOrDelete(string fullFileName, bool folder)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            // The native result is cast straight to SfResult, so both sides must share one
            // numbering.
            var res = SFFileMon.SfFileMonitorTrashFile(fullFileName);
            trace.Exit();
            return (SfResult)res;
        }

        public void OverlayChange(string dirPath, string fileOrFolderName, Overlay newOverlay)
        {
            // Finder receives overlays as file states, so the folder and the name are first joined
            // into one full path.
            NotifyShellOfFileChange(Path.Combine(dirPath, fileOrFolderName), newOverlay.ToFileState());
        }

    }
}

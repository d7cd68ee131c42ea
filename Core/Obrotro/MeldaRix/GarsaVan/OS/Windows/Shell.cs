/*
 * Windows shell services for the sync folder. The three notify methods send SHChangeNotify events
 * to Explorer, with each path passed through the folder link collection first. OverlayChange joins
 * its folder and name and goes through NotifyShellOfFileChange. MoveFileToRecycleBinOrDelete
 * deletes through the Visual Basic FileSystem helpers, choosing the recycle option from policy on
 * each call.
 */
using System;
using System.IO;
using System.Reflection;
using JalvaRa.Diagnostics;
using JalvaRa.Interop.Windows;
using JalvaRa.SyncEngine;
using Microsoft.VisualBasic.FileIO;
using FileSystem = Microsoft.VisualBasic.FileIO.FileSystem;
using Obrotro.MeldaRix.GarsaVan.Overlays;
using Settings = SyncCommon.Settings.Settings;

namespace Obrotro.MeldaRix.GarsaVan.OS.Windows
{
    /// <summary>
    /// Tells Explorer of changed, deleted and renamed items, under the paths of their folder
    /// links, so that it redraws their overlays; recycles or deletes items.
    /// </summary>
    internal class Shell : IShell
    {
        private readonly IFolderLinkCollection _folderLinks;

        public Shell(IFolderLinkCollection folderLinks)
        {
            _folderLinks = folderLinks;
        }

        public void NotifyShellOfFileDelete(string fullFileName)
        {
            // SHCNF_PATHW marks the items as wide-string paths, and SHCNF_FLUSHNOWAIT asks for
            // delivery without blocking this thread.
            Shell32.SHChangeNotify(Shell32.SHCNE_DELETE, Shell32.SHCNF_PATHW | Shell32.SHCNF_FLUSHNOWAIT, _folderLinks.ToLinkBasedPath(fullFileName), null);
        }

        public void NotifyShellOfFileChange(string fullFileName, SfFileState newState)
        {
            // newState is not used. Explorer is told only that the item was updated.
            Shell32.SHChangeNotify(Shell32.SHCNE_UPDATEITEM, Shell32.SHCNF_PATHW | Shell32.SHCNF_FLUSHNOWAIT, _folderLinks.ToLinkBasedPath(fullFileName), null);
        }

        public void NotifyShellOfFolderRename(string oldFullFolderName, string newFullFolderName)
        {
            Shell32.SHChangeNotify(Shell32.SHCNE_RENAMEFOLDER, Shell32.SHCNF_PATHW | Shell32.SHCNF_FLUSHNOWAIT, _folderLinks.ToLinkBasedPath(oldFullFolderName), _folderLinks.ToLinkBasedPath(newFullFolderName));
        }

        /// <summary>
        /// The item goes to the recycle bin unless policy asks for permanent deletion; where the
        /// recycle bin refuses it, it is deleted.
        /// </summary>
        public SfResult MoveFileToRecycleBinOrDelete(string fullFileName, bool folder)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            var recycle = Settings.Policy.DeletePermanently ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin;
            try
            {
                try
                {
                    // The fallback applies only when recycling was requested. A missing file or
                    // folder skips it and reaches the outer catch, so it returns LocalIOError.
                    Delete(fullFileName, folder, recycle);
                }
                catch (Exception ex) when (recycle == RecycleOption.SendToRecycleBin && !(ex is FileNotFoundException || ex is DirectoryNotFoundException))
                {
                    trace.Log("Recycle bin refused '{0}' ({1}), deleting it", fullFileName, ex.Message);
                    // If the permanent delete also throws, the outer catch logs it and returns
                    // LocalIOError.
                    Delete(fullFileName, folder, RecycleOption.DeletePermanently);
                }
                return SfResult.Success;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return SfResult.LocalIOError;
            }
            finally
            {
                // Runs on both the success and the error return.
                trace.Exit();
            }
        }

        private static void Delete(string fullFileName, bool folder, RecycleOption recycle)
        {
            // OnlyErrorDialogs shows no progress UI but may show error dialogs. ThrowException
            // makes a cancel in one of them throw instead of returning quietly.
            if (folder)
                FileSystem.DeleteDirectory(fullFileName, UIOption.OnlyErrorDialogs, recycle, UICancelOption.ThrowException);
            else
                FileSystem.DeleteFile(fullFileName, UIOption.OnlyErrorDialogs, recycle, UICancelOption.ThrowException);
        }

        public void OverlayChange(string dirPath, string fileOrFolderName, Overlay newOverlay)
        {
            // ToFileState throws ArgumentException for overlays it does not map, and the state it
            // returns is then ignored by NotifyShellOfFileChange.
            NotifyShellOfFileChange(Path.Combine(dirPath, fileOrFolderName), newOverlay.ToFileState());
        }
    }
}

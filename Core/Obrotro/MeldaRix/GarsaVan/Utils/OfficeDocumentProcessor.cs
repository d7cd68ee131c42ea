using System;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaRa.Diagnostics;
using SyncCommon.Settings;
using Obrotro.MeldaRix.GarsaVan.OS;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    class OfficeDocumentProcessor
    {
        private RealTimeFileMonitor _monitor;

        public OfficeDocumentProcessor(RealTimeFileMonitor monitor)
        {
            _monitor = monitor;
        }

        /// <summary>
        /// Returns true when the change was consumed, either ignored or re-queued in rewritten
        /// form, and false when the caller should handle it as usual.
        /// </summary>
        public bool QueueOfficeDocumentChange(SyncFolderChange change)
        {
            if (!AppSettings.Options.EnableFileRevisionsForOfficeDocuments)
                return false;

            FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Trace);

            string originalPath = change.OldFilePath;
            string originalExtension = Path.GetExtension(change.OldFilePath);
            bool originalIsOffice = IsOfficeDocument(originalExtension);

            string newPath = change.FilePath;
            string newExtension = Path.GetExtension(change.FilePath);
            bool newIsOffice = IsOfficeDocument(newExtension);

            fn.Log(@"original path '{0}', new path '{1}'", originalPath, newPath);

            if (change.ChangeType == SyncFolderChangeType.Create)
            {
                // if a .tmp file was just created, ignore
                if (newExtension.ToLower() == ".tmp")
                {
                    fn.Exit("Create: tmp Ignored");
                    return true;
                }
            }
            else if (change.ChangeType == SyncFolderChangeType.Update)
            {
                // if a .tmp file was just updated, ignore
                if (newExtension.ToLower() == ".tmp")
                {
                    fn.Exit("Update: tmp Ignored");
                    return true;
                }
            }
            else if (change.ChangeType == SyncFolderChangeType.Delete)
            {
                // if .tmp file is just being deleted, ignore it
                if (newExtension.ToLower() == ".tmp")
                {
                    fn.Exit("Delete: tmp Ignored");
                    return true;
                }
            }
            else if (change.ChangeType == SyncFolderChangeType.Rename)
            {
                // if an office document is just being renamed to a .tmp, ignore it
                if (originalIsOffice && newExtension.ToLower() == ".tmp")
                {
                    fn.Exit("Rename: office --> tmp.  Ignored");
                    return true;
                }
                // if a .tmp document is being renamed to an office document, treat it as an update
                else if (originalExtension.ToLower() == ".tmp" & newIsOffice)
                {
                    change.ChangeType = SyncFolderChangeType.Update;
                    // OldFilePath is set to the new path so the update refers to the saved
                    // document and not to the temporary name.
                    change.OldFilePath = change.FilePath;
                    _monitor.EnqueueChange(change, false);
                    fn.Exit("Rename: tmp --> office. Queued");
                    return true;
                }
                // if a filename without extension is being renamed to an office document, delete and update it
                // this is to address an issue with Office 2007 that has different atomic save behavior when document
                // does not have an extension
                else if (string.IsNullOrEmpty(originalExtension) & newIsOffice)
                {
                    SyncFolderChange changeDelete = new SyncFolderChange();
                    changeDelete.ChangeType = SyncFolderChangeType.Delete;
                    changeDelete.OldFilePath = change.OldFilePath;
                    changeDelete.FilePath = change.OldFilePath;

                    SyncFolderChange changeUpdate = new SyncFolderChange();
                    changeUpdate.ChangeType = SyncFolderChangeType.Update;
                    changeUpdate.OldFilePath = change.FilePath;
                    changeUpdate.FilePath = change.FilePath;

                    _monitor.EnqueueChange(changeDelete, false);
                    _monitor.EnqueueChange(changeUpdate, false);
                    fn.Exit("Rename: no extension --> office. Delete & Update");
                    return true;
                }
            }

            fn.Exit("Not handled");
            return false;
        }

        /// <summary>
        /// The lookup uses the extension exactly as returned, including the dot and its case.
        /// </summary>
        private bool IsOfficeDocument(string extension)
        {
            return !String.IsNullOrEmpty(extension) && AppSettings.Files.OfficeDocumentExtensions.Contains(extension);
        }
    }
}

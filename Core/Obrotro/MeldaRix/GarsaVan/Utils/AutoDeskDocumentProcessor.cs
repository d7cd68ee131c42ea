using System;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaRa.Diagnostics;
using SyncCommon.Settings;
using Obrotro.MeldaRix.GarsaVan.OS;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    /// <summary>
    /// Note: Keep in mind that EnableAutoDeskBakFileVersioning will change.
    /// When disabled, only .tmp files will be versioned, and .bak files will reflect current copy.
    /// When enabled, rolling .bak file versioning will be done and .bak files will be checked into Meldarix for history.
    /// </summary>
    class AutoDeskDocumentProcessor
    {
        private RealTimeFileMonitor _monitor;

        public AutoDeskDocumentProcessor(RealTimeFileMonitor monitor)
        {
            _monitor = monitor;
        }

        /// <summary>
        /// Returns true when the change was consumed or re-queued; false leaves it to the normal
        /// path.
        /// </summary>
        public bool QueueAutoDeskDocumentChange(SyncFolderChange change)
        {

            if (!AppSettings.Options.EnableFileRevisionsForAutoDeskDocuments)
                return false;

            FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Trace);

            string originalPath = change.OldFilePath;
            string originalExtension = Path.GetExtension(change.OldFilePath);
            bool originalIsAutoDesk = IsAutoDeskDocument(originalExtension);

            string newPath = change.FilePath;
            string newExtension = Path.GetExtension(change.FilePath);
            bool newIsAutoDesk = IsAutoDeskDocument(newExtension);

            fn.Log(@"originalIsAutoDesk = {0}", originalIsAutoDesk);
            fn.Log(@"originalExtension = {0}", originalExtension);
            fn.Log(@"newIsAutoDesk = {0}", newIsAutoDesk);
            fn.Log(@"newExtension = {0}", newExtension);
            fn.Log(@"changeType = {0}", change.ChangeType);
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
                // if bak file is just being deleted, ignore it
                
                if (newExtension.ToLower() == ".bak" && AppSettings.Options.EnableAutoDeskBakFileVersioning)
                {
                    fn.Exit("Delete: bak Ignored");
                    return true;
                }
            }
            else if (change.ChangeType == SyncFolderChangeType.Rename)
            {
                // The program moves the original aside to an extension-less or .tmp name before
                // saving; that rename is not propagated.
                if (originalIsAutoDesk && (String.IsNullOrEmpty(newExtension) || newExtension.ToLower() == ".tmp"))
                {
                    fn.Exit("Rename: AutoDesk --> no extension temp or .tmp file Ignored");
                    return true;
                }
                // if a .tmp document is being renamed to a production document, treat it as an update
                else if (originalExtension.ToLower() == ".tmp" & newIsAutoDesk)
                {
                    change.ChangeType = SyncFolderChangeType.Update;
                    change.OldFilePath = change.FilePath;
                    _monitor.EnqueueChange(change, false);
                    fn.Exit("Rename: tmp --> AutoDesk. Queued");
                    return true;
                }
                // if an extension-less temporary document is renamed to a .bak document, queue it as an update or a create
                else if (String.IsNullOrEmpty(originalExtension) && newExtension.ToLower() == ".bak")
                {
                    // With versioning on the rename becomes an update so the .bak gets a new
                    // revision; with it off it becomes a create.
                    if (AppSettings.Options.EnableAutoDeskBakFileVersioning)
                    {
                        change.ChangeType = SyncFolderChangeType.Update;
                        fn.Exit("Rename set to Update: no extension temp --> .bak");
                    }
                    else
                    {
                        change.ChangeType = SyncFolderChangeType.Create;
                        fn.Exit("Rename set to Create: no extension temp --> .bak");
                    }
                    change.OldFilePath = change.FilePath;
                    _monitor.EnqueueChange(change, false);
                    fn.Exit("Rename: no extension temp --> .bak. Queued");
                    return true;
                }
            }

            fn.Exit("Not handled");
            return false;
        }

        private bool IsAutoDeskDocument(string extension)
        {
            return !String.IsNullOrEmpty(extension) && AppSettings.Files.AutoDeskDocumentExtensions.Contains(extension);
        }
    }
}

/*
 * Static helpers used by the preferences window and the setup folder picker. They load a view
 * model's top-level nodes into a tree control, warn about stale shared and favorite jobs in a
 * message box, take the last component of a path, and find a window's center for placing that
 * message box.
 */
using JalvaRa;
using JalvaRa.Diagnostics;
using PreferencesUI.ViewModel;
using DevExpress.Xpf.Grid.TreeList;
using System;
using System.Linq;
using System.Collections.Generic;
using SyncEngineDirectAPI;
using SyncCommon.Settings;
using System.Windows;
using System.IO;

namespace PreferencesUI
{
    internal static class CommonUI
    {

        /// <summary>
        /// Adds one expandable node per top node inside a single data update; deeper nodes are
        /// added when a node expands. A null TreeRoot is only logged.
        /// </summary>
        public static void InitializeRootTreeNodes(PreferencesViewModel model, CommonTreeControl treeControl)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            if (model.TreeRoot != null)
            {
                treeControl.treeList.BeginDataUpdate();
                foreach (TopViewModel child in model.TreeRoot.TopNodes)
                {
                    var root = new DevExpress.Xpf.Grid.TreeListNode { Content = child };
                    treeControl.view.Nodes.Add(root);
                    root.IsExpandButtonVisible = DevExpress.Utils.DefaultBoolean.True;
                }
                treeControl.treeList.EndDataUpdate();
            }
            else
            {
                trace.Log("Tree root is null. Initialization of view model failed.");
            }
            trace.Exit();
        }

        public static void CheckForStaleFolders(PreferencesViewModel model, Vector messageBoxOrigin)
        {
            CheckForStaleFolders(model.StaleSharedJobs, Properties.Resources.StaleSharedFoldersRemoved, true, messageBoxOrigin);
            CheckForStaleFolders(model.StaleFavoriteJobs, Properties.Resources.StaleFavoriteFoldersRemoved, false, messageBoxOrigin);
        }

        /// <summary>
        /// Shows nothing for an empty list. Otherwise it lists the last path component of at most
        /// ten jobs, one per line, with a trailing "..." when there are more; twelve jobs show ten
        /// names and "...". The list fills placeholder {0} of the message, and favorites get an
        /// extra blank line after it.
        /// </summary>
        private static void CheckForStaleFolders(List<SyncJobModel> staleJobs, string message, bool areSharedFolders, Vector messageBoxOrigin)
        {
            if (staleJobs.Count > 0)
            {
                IList<string> staleFolderLocalPathList =
                    (from SyncJobModel job in staleJobs
                     select GetLastPathComponent(job.LocalFolderPath)).Take(10).ToList<String>();

                if (staleJobs.Count > 10)
                {
                    staleFolderLocalPathList.Add("...");
                }

                string staleFolderLocalPathListString = String.Join("\r\n", staleFolderLocalPathList.ToArray());

                message = String.Format(message, "\r\n\r\n" + staleFolderLocalPathListString + (areSharedFolders ? "" : "\r\n\r\n"));

                WPFCustomMessageBox.CustomMessageBox.ShowOK(
                    message,
                    Properties.Resources.ProductName,
                    Properties.Resources.Button_Continue,
                    messageBoxOrigin
                    );
            }
        }

        /// <summary>
        /// Trailing separators of both kinds are trimmed before the file name is taken, so
        /// "C:\Data\Docs\" gives "Docs" rather than an empty string.
        /// </summary>
        public static string GetLastPathComponent(string path)
        {
            path = path.TrimEnd(Path.DirectorySeparatorChar);
            path = path.TrimEnd(Path.AltDirectorySeparatorChar);
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Midpoint from the window's Left, Top, Width and Height; for example, Left 100 and Width
        /// 800 give x 500.
        /// </summary>
        public static Vector centerOfWindow(Window window)
        {
            return new Vector(window.Left + window.Width / 2, window.Top + window.Height / 2);
        }
    }
}

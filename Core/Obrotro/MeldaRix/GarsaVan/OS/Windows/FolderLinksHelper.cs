using System;
using System.Collections.Generic;
using System.IO;
using JalvaRa.Diagnostics;
using SyncCommon.FileSystem.Windows;

namespace Obrotro.MeldaRix.GarsaVan.OS.Windows
{
    /// <summary>
    /// A watcher does not follow folder links (junctions and symbolic links) below its root, so
    /// each linked folder gets a watcher of its own from the monitor's builder, and the link is
    /// entered in the folder link collection so that paths can be mapped both ways.
    /// </summary>
    internal sealed class FolderLinksHelper : IDisposable
    {
        private readonly IFolderLinkCollection _folderLinks;
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);

        public FolderLinksHelper(string rootFolder, IFolderLinkCollection folderLinks, Func<string, FileSystemWatcher> buildWatcher, SyncFolderMonitor monitor)
        {
            _folderLinks = folderLinks;
            AddLinks(rootFolder, buildWatcher);
        }

        private void AddLinks(string folder, Func<string, FileSystemWatcher> buildWatcher)
        {
            var trace = FunctionTrace.Enter();
            foreach (var child in Directory.GetDirectories(folder))
            {
                try
                {
                    var link = new ReparsePoint(child);
                    if (!link.Exists)
                    {
                        AddLinks(child, buildWatcher);
                        continue;
                    }
                    if (Directory.Exists(link.Target))
                    {
                        _folderLinks.Add(child, link.Target);
                        _watchers.Add(child, buildWatcher(link.Target));
                        trace.Log("Watching linked folder '{0}' -> '{1}'", child, link.Target);
                    }
                }
                catch (Exception ex)
                {
                    trace.Error("Cannot watch linked folder '{0}'", child);
                    trace.Except(ex);
                }
            }
            trace.Exit();
        }

        public void Dispose()
        {
            foreach (var watcher in _watchers)
            {
                watcher.Value.EnableRaisingEvents = false;
                watcher.Value.Dispose();
                _folderLinks.Remove(watcher.Key);
            }
            _watchers.Clear();
        }
    }
}

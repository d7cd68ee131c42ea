using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    /// <summary>
    /// Each factory picks the Mono or the Windows class, as FolderLinkCollectionFactory does.
    /// </summary>
    internal class SyncFolderMonitorFactory
    {
        private readonly IFolderLinkCollection _folderLinks;

        public SyncFolderMonitorFactory(IFolderLinkCollection folderLinks)
        {
            _folderLinks = folderLinks;
        }

        public ISyncFolderMonitor CreateSyncFolderMonitor(string folderPath)
        {
            if (SFSUtils.IsMono)
            {
                return new Mono.SyncFolderMonitor(folderPath);
            }
            return new Windows.SyncFolderMonitor(folderPath, _folderLinks);
        }
    }

    internal static class ShellFactory
    {
        public static IShell CreateShell(IFolderLinkCollection folderLinks)
        {
            if (SFSUtils.IsMono)
            {
                return new Mono.Shell();
            }
            return new Windows.Shell(folderLinks);
        }
    }

    internal static class SessionFactory
    {
        public static ISessionListener CreateSessionListener()
        {
            if (SFSUtils.IsMono)
            {
                return new Mono.SessionListener();
            }
            return new Windows.SessionListener();
        }
    }

    public static class PowerModeEventFactory
    {
        public static IPowerModeEvent CreateForOS()
        {
            if (SFSUtils.IsMono)
            {
                return new Mono.PowerModeEvent();
            }
            return new Windows.PowerModeEvent();
        }
    }

    internal static class AppEnvironmentFactory
    {
        public static IAppEnvironment Create()
        {
            if (SFSUtils.IsMono)
            {
                return new Mono.AppEnvironment();
            }
            return new Windows.AppEnvironment();
        }
    }
}

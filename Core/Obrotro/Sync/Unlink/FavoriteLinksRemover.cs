/*
 * Removes the MeldaRix entry from the user's Explorer favorites in two independent steps. When the
 * Windows 7 check passes, it deletes a shortcut file in the Links folder under the user's profile.
 * When the Windows 10 check passes, it deletes registry data keyed by the CLSID. A system that
 * passes both checks gets both removals. All OS, file and registry access goes through the
 * injected wrappers.
 */
using System;
using Obrotro.Sync.Unlink.Interfaces;
using log4net;

namespace Obrotro.Sync.Unlink
{
    internal class FavoriteLinksRemover
    {
        /// <summary>
        /// The same CLSID is used in two ways: as a subkey name under the CLSID and NameSpace keys,
        /// and as a value name under HideDesktopIcons.
        /// </summary>
        internal const string MeldaRixClsid = @"{A9BA98BB-DA7E-4F53-BC77-9D348F4F248D}";
        internal const string ClsidKey = @"SOFTWARE\Classes\CLSID\";
        internal const string ExplorerNameSpaceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\";
        internal const string ExplorerHideIconKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel\";
        internal const string UserProfileVariable = "USERPROFILE";
        internal const string LinkFolderName = "Links";
        internal const string MeldaRixLinkFile = "MeldaRix.lnk";

        private readonly IEnvironmentWrapper _environmentWrapper;
        private readonly IRegistryWrapper _registryWrapper;
        private readonly IFileSystemIoWrapper _fileSystemIoWrapper;
        private readonly ILog _logging;

        public FavoriteLinksRemover(IEnvironmentWrapper environmentWrapper, IRegistryWrapper registryWrapper, IFileSystemIoWrapper fileSystemIoWrapper, ILog logging)
        {
            _environmentWrapper = environmentWrapper;
            _registryWrapper = registryWrapper;
            _fileSystemIoWrapper = fileSystemIoWrapper;
            _logging = logging;
        }

        /// <summary>
        /// The Windows 7 step runs first. Neither step catches exceptions, so if the first throws,
        /// the second never runs and the caller gets the exception.
        /// </summary>
        public virtual void RemoveFavoritesLinks()
        {
            RemoveWin7FavoritesLink();
            RemoveWin10FavoritesLink();
        }

        private void RemoveWin7FavoritesLink()
        {
            if (_environmentWrapper.IsWindows7)
            {
                _logging.Info("Removing links for Win 7 ...");
                var favoriteFolderRoot = _environmentWrapper.GetEnvironmentVariable(UserProfileVariable);
                if (string.IsNullOrEmpty(favoriteFolderRoot))
                {
                    favoriteFolderRoot = _environmentWrapper.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (string.IsNullOrEmpty(favoriteFolderRoot))
                    {
                        _logging.Error("Unable to retrieve the MyDocuments folder");
                        return;
                    }

                    // GetDirectoryName returns null for a drive root such as C:\, and the check
                    // below catches that case.
                    favoriteFolderRoot = System.IO.Path.GetDirectoryName(favoriteFolderRoot);
                    if (string.IsNullOrEmpty(favoriteFolderRoot))
                    {
                        _logging.Error("Invalid MyDocuments folder");
                        return;
                    }

                }

                // Gives <root>\Links\MeldaRix.lnk. The delete is skipped when the file is absent,
                // so a second run does nothing here.
                var favoriteFile = System.IO.Path.Combine(favoriteFolderRoot, LinkFolderName, MeldaRixLinkFile);
                if (_fileSystemIoWrapper.DoesFileExist(favoriteFile))
                {
                    _logging.Info($"Deleting file {favoriteFile}");
                    _fileSystemIoWrapper.DeleteFile(favoriteFile);
                }

            }
        }

        private void RemoveWin10FavoritesLink()
        {
            if (_environmentWrapper.IsWindows10)
            {
                _logging.Info("Removing links for Win 10");
                // The first two calls delete whole subkeys named by the CLSID. The third removes
                // only a value of that name.
                _registryWrapper.RemoveKey(ClsidKey, MeldaRixClsid);
                _registryWrapper.RemoveKey(ExplorerNameSpaceKey, MeldaRixClsid);
                _registryWrapper.Remove(ExplorerHideIconKey, MeldaRixClsid);
                _logging.Info("Favorite Links removed from registry");
            }
        }
    }
}

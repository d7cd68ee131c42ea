/*
 * Reads an XML file whose root element is UnlinkAccountInformation into an AccountSettings
 * instance. The instance holds the account, the user name, three folder roots, an optional home
 * sync job and lists of shared and favorite sync jobs. LoadFromFile opens and parses the file,
 * checks the root, then reads each child element in a fixed order. It returns false at the first
 * missing required value. Each job becomes a SyncJobModel tagged with the RootFolderType of the
 * section it came from, and only the home job reads excluded folders.
 */
namespace Obrotro.MeldaRixSync.Config.UI
{
    using JalvaRa;
    using JalvaRa.Diagnostics;
    using SyncEngineDirectAPI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A setting loader for a subset of Account Settings that are usedby providing feature for unlink account.
    /// </summary>
    internal class AccountSettings
    {
        /// <summary>
        /// Element names are plain local names with no XML namespace, so a file whose elements
        /// carry a namespace will not match and the load fails at the root check.
        /// </summary>
        private const string _unlinkAccInfoElementName = "UnlinkAccountInformation";
        private const string _accountElementName = "Account";
        private const string _userNameElementName = "UserName";
        private const string _personalFolderRootElementName = "PersonalFolderRoot";
        private const string _sharedFolderRootElementName = "SharedFolderRoot";
        private const string _favoriteFolderRootElementName = "FavoriteFolderRoot";
        private const string _homeFolderJobElementName = "HomeFolderJob";
        private const string _sharedFolderJobsElementName = "SharedFolderJobs";
        private const string _favFolderJobsElementName = "FavFolderJobs";
        private const string _syncJobElementName = "SyncJob";
        private const string _folderIdElementName = "FolderId";
        private const string _localFolderPathElementName = "LocalFolderPath";
        private const string _excludedFolders = "ExcludedFolders";

        /// <summary>
        /// User's account with subdomain
        /// </summary>
        public string Account { get; set; }

        /// <summary>
        /// User's username
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Folder root for personal folder
        /// </summary>
        public string PersonalFolderRoot { get; set; }

        /// <summary>
        /// Folder root for shared folders
        /// </summary>
        public string SharedFolderRoot { get; set; }

        /// <summary>
        /// Folder root for favorite folders
        /// </summary>
        public string FavoriteFolderRoot { get; set; }

        /// <summary>
        /// Home folder sync job info
        /// </summary>
        public SyncJobModel HomeFolderJob { get; set; }

        /// <summary>
        /// List of sync jobs for shared folders
        /// </summary>
        public List<SyncJobModel> SharedJobs { get; set; }

        /// <summary>
        /// List of sync jobs for favorite folders
        /// </summary>
        public List<SyncJobModel> FavoriteJobs { get; set; }

        /// <summary>
        /// Creates a default instance of settings
        /// </summary>
        public AccountSettings()
        {
            // Lists start empty, so after a successful load a file without SharedFolderJobs or
            // FavFolderJobs gives empty lists, not null; HomeFolderJob stays null when the file
            // has no HomeFolderJob element.
            SharedJobs = new List<SyncJobModel>();
            FavoriteJobs = new List<SyncJobModel>();
            HomeFolderJob = null;
        }

        /// <summary>
        /// Loads settings needed from the specified file
        /// </summary>
        /// <param name="fullFileName">Full path of the file</param>
        /// <param name="settings">Out setting properties</param>
        /// <returns>True if load is successful</returns>
        public static bool LoadFromFile(string fullFileName, out AccountSettings settings)
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Cleared first so any failure before the root element is found leaves settings null.
            settings = null;
            trace.Log("Opening file {0}", fullFileName);
            XDocument doc;
            try
            {
                // Any exception while opening or parsing, such as a missing file or malformed XML,
                // is caught below and becomes a false return. Disposing the stream here is fine
                // because XDocument.Load reads the whole input into memory.
                using (Stream stream = File.OpenRead(fullFileName))
                {
                    doc = XDocument.Load(System.Xml.XmlReader.Create(stream));
                }
            }
            catch (Exception e)
            {
                trace.Error("There was an exception while trying to open the file {0}", fullFileName);
                trace.Except(e);
                trace.Exit();
                return false;
            }

            // Element returns the first matching child or null, and on the document only the root
            // can match, so the root element itself must be named UnlinkAccountInformation.
            var unlinkAccountInfoContainer = doc.Element(_unlinkAccInfoElementName);
            if (unlinkAccountInfoContainer == null)
            {
                trace.Error("This file is not an unlink account info formatted file. Aborting...");
                trace.Exit();
                return false;
            }
            else
            {
                trace.Log("Getting settings from file.");
                // From here on a false return leaves settings pointing at a partly filled
                // instance, so callers must go by the bool result, not by a null check.
                settings = new AccountSettings();
                // Each lookup takes the first child of that name, and duplicates after the first
                // are ignored.
                var account = unlinkAccountInfoContainer.Element(_accountElementName);
                var username = unlinkAccountInfoContainer.Element(_userNameElementName);
                var personalFolderRoot = unlinkAccountInfoContainer.Element(_personalFolderRootElementName);
                var sharedFolderRoot = unlinkAccountInfoContainer.Element(_sharedFolderRootElementName);
                var favoriteFolderRoot = unlinkAccountInfoContainer.Element(_favoriteFolderRootElementName);
                var homeFolderJob = unlinkAccountInfoContainer.Element(_homeFolderJobElementName);
                var sharedFolderJobs = unlinkAccountInfoContainer.Element(_sharedFolderJobsElementName);
                var favoriteFolderJobs = unlinkAccountInfoContainer.Element(_favFolderJobsElementName);

                // Account, UserName, SharedFolderRoot and FavoriteFolderRoot must exist but may be
                // empty: an element like <Account/> yields an empty string and the load goes on.
                if (account != null)
                {
                    settings.Account = account.Value;
                    trace.Log("Account is {0}", settings.Account);
                }
                else
                {
                    trace.Error("There was no setting for account, return false;");
                    return false;
                }

                if (username != null)
                {
                    settings.UserName = username.Value;
                    trace.Log("User Name is {0}", settings.UserName);
                }
                else
                {
                    trace.Error("There was no setting for UserName, return false;");
                    return false;
                }

                // PersonalFolderRoot alone must also be non-empty, so <PersonalFolderRoot/> fails
                // the load.
                if (personalFolderRoot != null && !string.IsNullOrEmpty(personalFolderRoot.Value))
                {
                    settings.PersonalFolderRoot = personalFolderRoot.Value;
                    trace.Log("Personal Folder Root is {0}", settings.PersonalFolderRoot);
                }
                else
                {
                    trace.Error("There was no setting for PersonalFolderRoot, return false;");
                    return false;
                }

                if (sharedFolderRoot != null)
                {
                    settings.SharedFolderRoot = sharedFolderRoot.Value;
                    trace.Log("Shared Folder Root is {0}", settings.SharedFolderRoot);
                }
                else
                {
                    trace.Error("There was no setting for SharedFolderRoot, return false;");
                    return false;
                }

                if (favoriteFolderRoot != null)
                {
                    settings.FavoriteFolderRoot = favoriteFolderRoot.Value;
                    trace.Log("Favorite Folder Root is {0}", settings.FavoriteFolderRoot);
                }
                else
                {
                    trace.Error("There was no setting for FavoriteFolderRoot, return false;");
                    return false;
                }

                // HomeFolderJob is optional; when it is absent the property stays null and loading
                // continues with the job lists.
                if (homeFolderJob != null)
                {
                    // A HomeFolderJob element with no SyncJob child leaves syncJob null, and the
                    // load returns false.
                    var syncJob = homeFolderJob.Element(_syncJobElementName);
                    if (syncJob == null)
                    {
                        trace.Error("There was no sync job for HomeFolderJob, return false;");
                        return false;
                    }

                    var localFolder = syncJob.Element(_localFolderPathElementName);
                    var folderID = syncJob.Element(_folderIdElementName);
                    var excludedFolder = syncJob.Element(_excludedFolders);

                    settings.HomeFolderJob = new SyncJobModel();
                    // LocalFolderPath and FolderId are both required, while ExcludedFolders is
                    // optional.
                    if (localFolder == null || folderID == null)
                    {
                        trace.Error(string.Format("Unable to all required properties for sync job. LocalFolder = {0}, FolderId = {1}", localFolder, folderID));
                        return false;
                    }

                    settings.HomeFolderJob.LocalFolderPath = localFolder.Value;
                    settings.HomeFolderJob.FolderId = folderID.Value;
                    // Each job is tagged with the root type of the section it was read from: Home
                    // here, Shared and Favorite below.
                    settings.HomeFolderJob.FolderType = JalvaRa.API.RootFolderType.Home;
                    if (excludedFolder != null)
                    {
                        // Entries are split on commas with empties dropped and no trimming, so
                        // "a,,b" gives a and b, while "a, b" gives a and " b" with its leading
                        // space.
                        var excludedFolders = excludedFolder.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var item in excludedFolders)
                        {
                            settings.HomeFolderJob.AddAnExcludedFolder(item);
                        }
                    }
                }

                // Each SyncJob child, in document order, becomes one Shared job, and an empty
                // SharedFolderJobs element adds none. A job missing a required field fails the
                // whole load after earlier jobs were already added to the list. ExcludedFolders is
                // not read for these jobs.
                if (sharedFolderJobs != null)
                {
                    // Elements matches only direct children named SyncJob, and other children are
                    // skipped.
                    var sharedJobs = new List<XElement>(sharedFolderJobs.Elements(XName.Get(_syncJobElementName)));
                    foreach (var item in sharedJobs)
                    {
                        var localFolder = item.Element(_localFolderPathElementName);
                        var folderID = item.Element(_folderIdElementName);
                        var sharedJob = new SyncJobModel();
                        if (localFolder == null || folderID == null)
                        {
                            trace.Error(string.Format("Unable to all required properties for sync job. LocalFolder = {0}, FolderId = {1}", localFolder, folderID));
                            return false;
                        }

                        sharedJob.LocalFolderPath = localFolder.Value;
                        sharedJob.FolderId = folderID.Value;
                        sharedJob.FolderType = JalvaRa.API.RootFolderType.Shared;
                        settings.SharedJobs.Add(sharedJob);
                    }
                }

                // Same rules as the shared section, but each job is tagged Favorite.
                if (favoriteFolderJobs != null)
                {
                    var favoriteJobs = new List<XElement>(favoriteFolderJobs.Elements(XName.Get(_syncJobElementName)));
                    foreach (var item in favoriteJobs)
                    {
                        var localFolder = item.Element(_localFolderPathElementName);
                        var folderID = item.Element(_folderIdElementName);
                        var favoriteJob = new SyncJobModel();
                        if (localFolder == null || folderID == null)
                        {
                            trace.Error(string.Format("Unable to all required properties for sync job. LocalFolder = {0}, FolderId = {1}", localFolder, folderID));
                            return false;
                        }

                        favoriteJob.LocalFolderPath = localFolder.Value;
                        favoriteJob.FolderId = folderID.Value;
                        favoriteJob.FolderType = JalvaRa.API.RootFolderType.Favorite;
                        settings.FavoriteJobs.Add(favoriteJob);
                    }
                }

                // Reached only when every required element was present and every job in all
                // sections had both LocalFolderPath and FolderId.
                return true;
            }
        }
    }
}

/*
 * Writes accInfo.uai in the sync root. The file is an XML record of the account, user name, folder
 * roots and the sync jobs from the job database. Save replaces any existing file and writes the
 * account fields under the root element. It then writes a home job section and shared and favorite
 * job sections, each only when it has content, and always closes the writer. Any failure is logged
 * and rethrown as an UnlinkException for the SaveUnlinkInfo step, with the original as its inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Sync.Unlink.Exceptions;
using Obrotro.Sync.Unlink.Interfaces;
using Obrotro.Sync.Unlink.Models;
using log4net;

#pragma warning disable SA1310

namespace Obrotro.Sync.Unlink
{

    internal class UnlinkInfoSaver
    {
        private const string UnlinkInfoFileName = "accInfo.uai";

        private const string UnlinkAccInfoElementName = "UnlinkAccountInformation";
        private const string AccountElementName = "Account";
        private const string UserNameElementName = "UserName";
        private const string PersonalFolderRootElementName = "PersonalFolderRoot";
        private const string SharedFolderRootElementName = "SharedFolderRoot";
        private const string FavoriteFolderRootElementName = "FavoriteFolderRoot";
        private const string HomeFolderJobElementName = "HomeFolderJob";
        private const string SharedFolderJobsElementName = "SharedFolderJobs";
        private const string FavFolderJobsElementName = "FavFolderJobs";
        internal const string SyncJobElementName = "SyncJob";
        private const string FolderIdElementName = "FolderId";
        private const string LocalFolderPathElementName = "LocalFolderPath";
        private const string ExcludedFolders = "ExcludedFolders";

        private readonly SyncRegistryAccessor _registryAccessor;
        private readonly ISyncJobDatabaseWrapper _syncJobDatabaseWrapper;
        private readonly IFileSystemIoWrapper _fileSystemIoWrapper;
        private readonly ILog _logging;
        private readonly IXmlWriter _xmlWriter;
        /// <summary>
        /// This is built once as subdomain and TLD joined by a dot, so sub and com give sub.com,
        /// and two nulls give just a dot. It is written at the root and inside every SyncJob.
        /// </summary>
        private readonly string _account;

        public UnlinkInfoSaver(SyncRegistryAccessor registryAccessor, ISyncJobDatabaseWrapper syncJobDatabaseWrapper, IFileSystemIoWrapper fileSystemIoWrapper, ILog logging, IXmlWriter xmlWriter)
        {
            _registryAccessor = registryAccessor;
            _syncJobDatabaseWrapper = syncJobDatabaseWrapper;
            _fileSystemIoWrapper = fileSystemIoWrapper;
            _logging = logging;
            _xmlWriter = xmlWriter;
            _account = $"{_registryAccessor.Subdomain}.{_registryAccessor.Tld}";
        }

        public virtual void Save()
        {
            try
            {
                var unlinkInfoFullName = Path.Combine(_registryAccessor.RootLocation, UnlinkInfoFileName);
                // An existing file is deleted first, so the new file never mixes with older
                // content.
                if (_fileSystemIoWrapper.DoesFileExist(unlinkInfoFullName))
                {
                    _fileSystemIoWrapper.DeleteFile(unlinkInfoFullName);
                }

                _logging.Info($"Creating unlink information file: {unlinkInfoFullName}");

                // Open runs inside the try, so Close in the finally runs even when Open itself has
                // failed.
                _xmlWriter.Open(unlinkInfoFullName);

                _xmlWriter.StartElement(UnlinkAccInfoElementName);
                _logging.Info("Saving account information to file");
                _xmlWriter.WriteElement(AccountElementName, _account);
                _logging.Info($"Account: {_account}");
                _xmlWriter.WriteElement(UserNameElementName, _registryAccessor.Username);
                _logging.Info($"UserName: {_registryAccessor.Username}");
                _xmlWriter.WriteElement(PersonalFolderRootElementName, _registryAccessor.PersonalFolderLocation);
                _logging.Info($"Personal Folder: {_registryAccessor.PersonalFolderLocation}");
                _xmlWriter.WriteElement(SharedFolderRootElementName, _registryAccessor.SharedFoldersLocation);
                _logging.Info($"Shared Root Folder: {_registryAccessor.SharedFoldersLocation}");
                _xmlWriter.WriteElement(FavoriteFolderRootElementName, _registryAccessor.FavoriteFoldersLocation);
                _logging.Info($"Favorite Root Folder: {_registryAccessor.FavoriteFoldersLocation}");

                _logging.Info("Retrieveing job information from database");
                var jobs = _syncJobDatabaseWrapper.GetAllJobs();
                if (jobs.Count > 0)
                {
                    // Jobs that match none of the three roots are left out of the file.
                    SortSyncJobs(jobs, out var sharedFolderJobs, out var favoriteFolderJobs, out var topJob);

                    if (topJob != null)
                    {
                        _xmlWriter.StartElement(HomeFolderJobElementName);
                        WriteJob(topJob);
                        _xmlWriter.EndElement();
                    }

                    WriteJobs(sharedFolderJobs, SharedFolderJobsElementName);
                    WriteJobs(favoriteFolderJobs, FavFolderJobsElementName);
                }
                else
                {
                    _logging.Info("No jobs found in database");
                }

                // This closes the root element. Every StartElement above has a matching
                // EndElement, so the nesting stays balanced.
                _xmlWriter.EndElement();
            }
            catch (Exception e)
            {
                _logging.Error("Unable to save unlink information", e);
                throw new UnlinkException(UnlinkException.UnlinkStepType.SaveUnlinkInfo, 
                    "Unable to save unlink information to file", e);
            }
            finally
            {
                _xmlWriter.Close();
            }
        }

        /// <summary>
        /// Each job is tested against the roots in order: favorite, shared, then personal. The
        /// first prefix match wins, so a path under both the favorite and shared roots counts as a
        /// favorite. The match is a plain case-insensitive string prefix: with favorite root
        /// C:\Sync\Fav, both c:\sync\fav\Docs and C:\Sync\Favorites2 match. The favorite and shared
        /// tests have no empty check, so an empty root matches every path. Only the personal test
        /// skips an empty root. When several jobs match the personal root, the last one wins.
        /// </summary>
        internal void SortSyncJobs(List<SyncJob> jobs, out List<SyncJob> sharedJobs, out List<SyncJob> favoriteJobs, out SyncJob personalFolderJob)
        {
            sharedJobs = new List<SyncJob>();
            favoriteJobs = new List<SyncJob>();
            personalFolderJob = null;
            foreach (var job in jobs)
            {
                if (job.LocalFolderPath.StartsWith(_registryAccessor.FavoriteFoldersLocation, StringComparison.OrdinalIgnoreCase))
                {
                    favoriteJobs.Add(job);
                }
                else if (job.LocalFolderPath.StartsWith(_registryAccessor.SharedFoldersLocation, StringComparison.OrdinalIgnoreCase))
                {
                    sharedJobs.Add(job);
                }
                else if (!string.IsNullOrEmpty(_registryAccessor.PersonalFolderLocation) && 
                         job.LocalFolderPath.StartsWith(_registryAccessor.PersonalFolderLocation, StringComparison.OrdinalIgnoreCase))
                {
                    personalFolderJob = job;
                }
            }

            // An empty prefix logs "Home Folder Job found"; otherwise the message is "No Home
            // Folder Job found".
            var notFound = personalFolderJob != null ? "" : "No ";
            _logging.Info($"{notFound}Home Folder Job found");
            _logging.Info($"Shared Jobs: {sharedJobs.Count}, Favorite Jobs: {favoriteJobs.Count}");
        }

        /// <summary>
        /// This writes one SyncJob element with account, folder id, local path and excluded folder
        /// ids. The caller supplies the enclosing section element.
        /// </summary>
        internal void WriteJob(SyncJob job)
        {
            _logging.Info($"Saving Job: {job.LocalFolderPath}");
            _xmlWriter.StartElement(SyncJobElementName);
            _xmlWriter.WriteElement(AccountElementName, _account);
            _xmlWriter.WriteElement(FolderIdElementName, job.FolderId);
            _xmlWriter.WriteElement(LocalFolderPathElementName, job.LocalFolderPath);
            _xmlWriter.WriteElement(ExcludedFolders, job.OutputExcludedFolderIds);
            _xmlWriter.EndElement();
        }

        /// <summary>
        /// An empty list writes no wrapper element at all, so the file omits that section instead
        /// of writing an empty one.
        /// </summary>
        internal void WriteJobs(List<SyncJob> jobs, string elementName)
        {
            if (jobs.Count > 0)
            {
                _logging.Info($"Saving {elementName} Jobs");
                _xmlWriter.StartElement(elementName);

                foreach (var job in jobs)
                {
                    WriteJob(job);
                }

                _xmlWriter.EndElement();

            }
        }
    }
}

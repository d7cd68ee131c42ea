using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obrotro.MeldaRix.Services
{
    /// <summary>
    /// The cloud API as the sync engine calls it. Each call records its outcome in Success,
    /// ErrorCode, ErrorMessage and InnerException, which describe the most recent call only.
    /// </summary>
    public abstract class APIWrapper
    {
        /// <summary>
        /// Progress of a transfer: bytes done so far of the total.
        /// </summary>
        public delegate void StatusHandler(long current, long total);

        /// <summary>
        /// Timeout of the engine's requests, in milliseconds.
        /// </summary>
        public static int HttpTimeoutMs { get; set; }

        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public Exception InnerException { get; set; }

        public abstract FileInfo BulkDownload(string folderId, List<string> fileIds, long totalSize, string tempFilePath, StatusHandler statusHandler, CancellationToken cancellationToken);
        public abstract bool CheckInFile(string itemIDOrPath, string lockId);
        public abstract bool CheckOutFile(string itemIDOrPath, out DateTime? coExpirationDateUtc, out string lockId);
        public abstract string CheckoutOwnerID(string itemIDOrPath);
        public abstract List<string> CheckWipe(string applicationCode, string applicationAuthString, string deviceID);
        public abstract string CreateFolderIfNecessary(string parentIdOrPath, string newFolderName);
        public abstract string CreateNewSendShareID(string type, string title, bool requireLogin, bool requireUserInfo, string parentId, string[] itemsToSend, DateTime expirationDate, int maxDownloads, bool notify, bool usesStreamIDs);
        public abstract bool DeleteFile(string itemIDOrPath);
        public abstract bool DeleteFolder(string sfIDorPath, bool failIfFolderNotEmpty);
        public abstract bool Download(string id, long fileSizeBytes, int numberOfThreads, string tempFilePath, StatusHandler statusHandler, CancellationToken cancellationToken);
        public abstract string[] GetBreadcrumbs(string folderId);
        public abstract string getCompanyName();
        public abstract string GetCurrentUserID();
        public abstract DirectoryEntry4[] GetDirectory(string parentIdOrPath, bool recursive, bool foldersOnly);
        public abstract string GetDownloadUrlSingleFile3(string id);
        public abstract bool GetFolderVersionSupport(string id);
        public abstract DirectoryEntry4 GetItemInfo(string IDorPath);
        public abstract DirectoryEntry4[] GetFileVersions(string streamId);
        public abstract DirectoryEntry4 GetItemInfoByID(string ID);
        public abstract OutlookPluginAccountSettings GetOutlookPluginAccountSettings();
        public abstract string[] getPlanFeatures();
        public abstract string getPlanName();
        public abstract string GetUserNameByID(string userID);
        public abstract void LogCallsAndReset();
        public abstract void Logout();
        public abstract bool MoveFile(string itemIdOrPath, string newParentIdOrPath);
        public abstract string RenameFile(string itemId, string streamId, string newFilename);
        public abstract bool ReportWipeDone(string deviceID);
        public abstract FileUploadResult SendFileSingleChunk(string localFilepath, string remoteFilename, string parentID, StatusHandler statusHandler, UploadConfig uploadConfig, CancellationToken cancellationToken);
        public abstract FileUploadResult SendFileThreaded(string localFilepath, string remoteFilename, string parentID, StatusHandler statusHandler, UploadConfig uploadConfig, CancellationToken cancellationToken);
    }
}

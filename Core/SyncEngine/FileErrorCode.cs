namespace JalvaRa.SyncEngine
{
    /// <summary>
    /// Why a file did not sync, as stored in the files table; NoErrors (0) marks a synced file.
    /// Each code has a name of its own, since the name is the key of its message.
    /// </summary>
    public enum FileErrorCode
    {
        NoErrors = 0,
        UnknownNonMobileFile,
        FailedToRenameFile,
        FailedToDeleteFile,
        ConflictedFileError,
        TargetFileIsLocked,
        TargetFolderIsLocked,
        TargetFileNameTooLong,
        TargetPathOrFileNameTooLong,
        FileReadOnly,
        ErrorUploadingFileToServer,
        ErrorDownloadingFileOnServer,
        ErrorSupportedExceedsMaximumNumber,
        ErrorInvalidFileType,
        ErrorInvalidFileName,
        ErrorInsufficientDiskSpace,
        PathTooLong,
        ErrorPathTooLong
    }
}

/*
 * Declares the engine's result codes and its job and queue states. SfResult keeps success at zero,
 * engine errors from 0xA0000001 upward, and Windows error numbers offset from a separate base, so
 * the two ranges stay apart. Many members are only further names for an existing value, so code
 * written against different vocabularies compares equal. A last run of members has values of its
 * own after the engine errors, and the two state enums use small sequential values with aliases.
 */
using System;

namespace JalvaRa.SyncEngine
{
    /// <summary>
    /// UInt32 is needed because every error value, from 0xA0000001 up, is above Int32.MaxValue;
    /// cast to int, 0xA0000001 becomes a negative number.
    /// </summary>
    public enum SfResult : UInt32
    {
        /// <summary>
        /// Zero; every success alias below, from Success to OfflineIpcSuccess, equals it, so one
        /// comparison with SfSuccess covers them all.
        /// </summary>
        SfSuccess = 0x00000000,
        /// <summary>
        /// Engine errors put a running number in the low bits, from 0xA0000001 here through
        /// 0xA000004F, with 0xA000001B given no member.
        /// </summary>
        SfError_JobNotFound = 0xA0000001,
        SfError_NoMemory = 0xA0000002,
        SfError_NullPointer = 0xA0000003,
        SfError_BadArgument = 0xA0000004,
        SfError_JobNotPaused = 0xA0000005,
        SfError_FileNotFound = 0xA0000006,
        SfError_RegistrationFailed = 0xA0000007,
        SfError_IpcCancelled = 0xA0000008,
        SfError_IpcNotFound = 0xA0000009,
        SfError_IpcNameTooLong = 0xA000000A,
        SfError_Reserved = 0xA000000B,
        SfError_IpcEnded = 0xA000000C,
        SfError_InvalidProtocol = 0xA000000D,
        SfError_UnknownCommand = 0xA000000E,
        SfError_LogonFailure = 0xA000000F,
        SfError_JobPaused = 0xA0000010,
        SfError_HomeFolderNotFound = 0xA0000011,
        SfError_WebServiceFailure = 0xA0000012,
        SfError_FileReplaceFailure = 0xA0000013,
        SfError_FileIOFailure = 0xA0000014,
        SfError_FileConflictResolutionFailure = 0xA0000015,
        SfError_JobAlreadyExists = 0xA0000016,
        SfError_JobNotMonitored = 0xA0000017,
        SfError_JobMonitorNotPaused = 0xA0000018,
        SfError_JobMonitorPaused = 0xA0000019,
        SfError_JobAlreadyMonitored = 0xA000001A,
        SfError_UserNotFound = 0xA000001C,
        SfError_PathTooLong = 0xA000001D,
        SfError_NetworkFailed = 0xA000001E,
        SfError_DeviceWiped = 0xA000001F,
        SfError_TokenExpired = 0xA0000020,
        SfError_SyncEngineRestart = 0xA0000021,
        SfError_JobIdRecordingFailed = 0xA0000022,
        SfError_SyncJobRootFolderNotFound = 0xA0000023,
        SfError_DatabaseError = 0xA0000024,
        SfError_AccessDenied = 0xA0000025,
        SfError_SyncNotEnabled = 0xA0000026,
        SfError_LogonFailureLockout = 0xA0000027,
        SfError_AnonymousLinksNotAllowed = 0xA0000028,
        SfError_JobError = 0xA0000029,
        /// <summary>
        /// The run jumps from 0xA0000029 to this 0xA0000030, so 0x2A to 0x2F have no member; the
        /// low bits are not a dense index.
        /// </summary>
        SfError_JobDeleted = 0xA0000030,
        SfError_JobStateUnexpected = 0xA0000031,
        SfError_JobsShouldNotExist = 0xA0000032,
        SfError_ZoneLogonFailure = 0xA0000033, //must logout
        SfError_NotAllowed = 0xA0000034,
        SfError_NetworkUnavailable = 0xA0000035, //no retry
        SFError_FailedToGetDistributedNotification = 0xA0000036,
        SfError_CICOConflict = 0xA0000037,
        SfError_RemoteWipeInitiated = 0xA0000038,
        SfError_FileTooLarge = 0xA0000039,
        SfError_OperationCancelled = 0xA000003A,
        /// <summary>
        /// Despite the SfIgnored prefix it sits in the same error run, so a test for zero reports
        /// it as not successful.
        /// </summary>
        SfIgnored_FileInUse = 0xA000003B,
        SfError_DowngradedToClient = 0xA000003C,
        SfError_NPSSurveyAvailable = 0xA000003D,
        SfError_NPSSurveyNotAvailable = 0xA000003E,
        SfError_AccountMaintenance = 0xA000003F,
        SfError_UnableToMoveItem = 0xA0000040,
        SfError_RemoteWipeDone = 0xA0000041,
        SfError_PartialTransferFailure = 0xA0000042,
        SfError_MigrationFailed = 0xA0000043,
        SfError_MigrationCompletedOrCancelled = 0xA0000044,
        SfError_MigrationNeedIdentified = 0xA0000045,
        SfError_StillInitializing = 0xA0000046,
        SfError_DashboardDataReady = 0xA0000047,
        SfError_InitializationComplete = 0xA0000048,
        SfError_AuthFailed = 0xA0000049,
        SfError_FileFormatInvalid = 0xA000004A,
        SfError_TransferRetry = 0xA000004B,
        SfError_TransferPrepFailure = 0xA000004C,
        SfError_FileLocked = 0xA000004D,
        SfError_UploadPermission = 0xA000004E,
        SfError_FileExceedsMaxSize = 0xA000004F,

        // IPC errors - start
        SFError_WindowsBase = 0xA0F00000 + 0x100000,
        /// <summary>
        /// 0xA1000000 + 0x6D = 0xA100006D; IpcBrokenPipe below is this same value.
        /// </summary>
        SFError_WindowsPipeEnded = 0xA0F00000 + 0x100000 + 0x6D,
        // IPC errors - end

        // Windows errors from the IPC and file calls, offset as above.
        IpcInProgress = SFError_WindowsBase + 0x3E5, // ERROR_IO_PENDING
        /// <summary>
        /// Subtracting SFError_WindowsBase gives back the Windows number: 0xA1000020 − 0xA1000000 =
        /// 0x20.
        /// </summary>
        Error_SharingViolation = SFError_WindowsBase + 0x20, // ERROR_SHARING_VIOLATION
        WIN32_ERROR_LOCK = SFError_WindowsBase + 0x21, // ERROR_LOCK_VIOLATION

        // The names the engine, the screens and the IPC use for the codes above.
        Success = SfSuccess,
        /// <summary>
        /// For a value with several names, Enum.ToString returns one of them, and which one is not
        /// defined, so logs or parsing must not depend on the text.
        /// </summary>
        Ok = SfSuccess,
        OK = SfSuccess,
        sfOK = SfSuccess,
        Common_Success = SfSuccess,
        NoError = SfSuccess,
        SUCCESS = SfSuccess,
        success = SfSuccess,
        sf_result_ok = SfSuccess,
        SF_S_OK = SfSuccess,
        SF_ERROR_SUCCESS = SfSuccess,
        E_NONE = SfSuccess,
        OfflineIpcSuccess = SfSuccess,
        /// <summary>
        /// An alias is the same constant as its target, so a switch cannot have case labels for
        /// both; one label catches every name of that value.
        /// </summary>
        NoMemory = SfError_NoMemory,
        InvalidArg = SfError_BadArgument,
        Common_ArgError = SfError_BadArgument,
        E_SFCONFLICT_BAD_PARAM = SfError_BadArgument,
        FileNotFound = SfError_FileNotFound,
        Error_FileNotFound = SfError_FileNotFound,
        FailDownloadNotFound = SfError_FileNotFound,
        IpcOssCancelled = SfError_IpcCancelled,
        IpcDisconnected = SfError_IpcEnded,
        Common_Unimplemented = SfError_UnknownCommand,
        LoginFail = SfError_LogonFailure,
        E_AUTHCREDNOTDECRYPTABLE = SfError_LogonFailure,
        sfUserHomeNotFound = SfError_HomeFolderNotFound,
        E_APICALLFAILED = SfError_WebServiceFailure,
        ERR_MELDARIX_SERVER_ERROR = SfError_WebServiceFailure,
        LocalIOError = SfError_FileIOFailure,
        FailFileSystemError = SfError_FileIOFailure,
        E_SFCONFLICT_ALGORITHM = SfError_FileConflictResolutionFailure,
        JobAlreadyExists = SfError_JobAlreadyExists,
        NetworkFailed = SfError_NetworkFailed,
        /// <summary>
        /// Despite the HRESULT name, its value is SfError_NetworkFailed, 0xA000001E, not a WinINet
        /// number.
        /// </summary>
        HRESULT_WININET_CANNOT_CONNECT = SfError_NetworkFailed,
        DatabaseFail = SfError_DatabaseError,
        PrimeDatabaseFail = SfError_DatabaseError,
        E_DB_FAILURE = SfError_DatabaseError,
        AccessDenied = SfError_AccessDenied,
        Error_AccessDenied = SfError_AccessDenied,
        ERR_FILE_ACCESS_DENIED = SfError_AccessDenied,
        SyncNotEnabled = SfError_SyncNotEnabled,
        E_STATUS_PERMISSION_DENIED_USER_BLOCKED = SfError_SyncNotEnabled,
        ZoneLoginFailed = SfError_ZoneLogonFailure,
        E_AUTHCREDNOTDECRYPTABLE_GLOBAL = SfError_ZoneLogonFailure,
        IsNotAllowed = SfError_NotAllowed,
        Forbidden = SfError_NotAllowed,
        NetworkUnavailable = SfError_NetworkUnavailable,
        CICOConflict = SfError_CICOConflict,
        /// <summary>
        /// RemoteWipePending is SfError_RemoteWipeInitiated, 0xA0000038, and differs from
        /// SfError_RemoteWipeDone, 0xA0000041.
        /// </summary>
        RemoteWipePending = SfError_RemoteWipeInitiated,
        FailFileTooLarge = SfError_FileTooLarge,
        OperationCancelled = SfError_OperationCancelled,
        OperationCanceled = SfError_OperationCancelled,
        FailOperationCancelled = SfError_OperationCancelled,
        CancelledByUser = SfError_OperationCancelled,
        garsaVanNotReady = SfError_StillInitializing,
        ERR_INVALID_FILE_TYPE = SfError_FileFormatInvalid,
        RetryTransfer = SfError_TransferRetry,
        ExternalFileLocked = SfError_FileLocked,
        NoCreateAccess = SfError_UploadPermission,
        MaxFileSizeExceeded = SfError_FileExceedsMaxSize,
        IpcBrokenPipe = SFError_WindowsPipeEnded,

        // Results that no code above stands for, each with a code of its own.
        APIFessFail = 0xA0000050,
        /// <summary>
        /// This run starts at 0xA0000050, right after 0xA000004F, and goes to 0xA0000079; a newly
        /// added member given a value already here becomes an alias of it rather than a new result.
        /// </summary>
        CloudResolutionFailure = 0xA0000051,
        ComponentNotAvailable = 0xA0000052,
        Conflict = 0xA0000053,
        Disconnected = 0xA0000054,
        /// <summary>
        /// E_FAIL, Failure, OperationFailed and UnknownError each hold a distinct value, so
        /// comparing with one of them never matches another.
        /// </summary>
        E_FAIL = 0xA0000055,
        ERR_INSUFFICIENT_DISK_SPACE = 0xA0000056,
        ERR_INTEGRITY_CHECK_FAILED = 0xA0000057,
        ERR_INVALID_FILE_NAME = 0xA0000058,
        Error_PermissionDeniedByUser = 0xA0000059,
        Error_ReadOnly = 0xA000005A,
        Error_StreamIntegrityFlagCorrupted = 0xA000005B,
        FailDownloadCreateFile = 0xA000005C,
        FailDownloadedFileDeleted = 0xA000005D,
        FailFileDownloadDeletedInCloud = 0xA000005E,
        FailFileDownloadRestricted = 0xA000005F,
        FailFileSize = 0xA0000060,
        FailFileTimeStamps = 0xA0000061,
        FailStorageCredentialsMissingOrCorrupted = 0xA0000062,
        Failure = 0xA0000063,
        GetFolderLinkFail = 0xA0000064,
        GetFolderSupportsVersionsFail = 0xA0000065,
        GetLinkFail = 0xA0000066,
        GetOwnerFail = 0xA0000067,
        HandShakeFail = 0xA0000068,
        /// <summary>
        /// Ignore is nonzero, so code that treats only zero as success counts it as a failure.
        /// </summary>
        Ignore = 0xA0000069,
        InvalidError = 0xA000006A,
        InvalidHandle = 0xA000006B,
        JobCreationError = 0xA000006C,
        JobStopSyncingIsOn = 0xA000006D,
        ListenerStartFailed = 0xA000006E,
        LogoutFail = 0xA000006F,
        MoveToMeldaRixFail = 0xA0000070,
        NewShareFail = 0xA0000071,
        OperationEndBecauseDisconnect = 0xA0000072,
        OperationFailed = 0xA0000073,
        ParentMissing = 0xA0000074,
        SetCicoStateFail = 0xA0000075,
        StorageError = 0xA0000076,
        Sync_NotConfigured = 0xA0000077,
        UnknownError = 0xA0000078,
        UploadVerificationFailed = 0xA0000079,
    };

    /// <summary>
    /// Counts up from job_idle = 0: job_running 1, job_paused 2, job_queued 3, job_error 4,
    /// job_deleted 5, job_dummy 6.
    /// </summary>
    public enum GarsaVanJobState
    {
        job_idle = 0,
        job_running,
        job_paused,
        job_queued,
        job_error,
        job_deleted,
        job_dummy,

        // The names the engine uses for the states above.
        Running = job_running,
        /// <summary>
        /// Running and Active both equal job_running, 1.
        /// </summary>
        Active = job_running,
        Paused = job_paused,
        /// <summary>
        /// Stopped equals job_paused, 2, so a stopped job and a paused one cannot be told apart by
        /// this value.
        /// </summary>
        Stopped = job_paused
    }

    /// <summary>
    /// Only two values, queue_idle 0 and queue_running 1; Idle and Syncing below are aliases of
    /// them.
    /// </summary>
    public enum GarsaVanQueueState
    {
        queue_idle = 0,
        queue_running,

        // The names the engine uses for the states above.
        Idle = queue_idle,
        Syncing = queue_running
    }
}

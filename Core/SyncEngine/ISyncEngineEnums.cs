using System;

namespace JalvaRa.SyncEngine
{
    /// <summary>
    /// Numbering starts at 1, so a default of 0 matches no defined code.
    /// </summary>
    public enum NotificationCode
    {

        //SF Client Items
        UnableToDeleteItemRemotelyNotificationMessage = 1,
        UnableToDeleteRemotelyFileCOByOthersNotificationMessage = 2,

        // The names the engine uses for the codes above.
        DeletedByOwner = UnableToDeleteItemRemotelyNotificationMessage,
        CheckedOutByOthers = UnableToDeleteRemotelyFileCOByOthersNotificationMessage
    }

    public enum SFCheckedOutState
    {
        NotCheckedOut = 0,
        CheckedoutBySelf = 1,
        CheckedoutByOthers = 2,

        // The names the engine uses for the states above.
        CheckedOutBySelf = CheckedoutBySelf,
        CheckedOutByOthers = CheckedoutByOthers,
        CICO_NONE = NotCheckedOut,
        CICO_USER = CheckedoutBySelf,
        CICO_OTHERUSER = CheckedoutByOthers,
        Local = NotCheckedOut,
        LocalOnline = CheckedoutBySelf
    }

    public enum SFFileAction
    {
        NoAction = 0,
        FileUploaded = 1,
        FileDownloaded = 2,
        FileCheckedoutBySelf = 3,//used by SF Client App
        FileCheckedoutByOthers = 4, //used by SF Client App

        // The names the engine uses for the actions above.
        ClientCreate = FileUploaded,
        SFACT_UPLOAD = FileUploaded,
        SFACT_DOWNLOAD = FileDownloaded
    }

    /// <summary>
    /// What happened to a file in the shell's activity list.
    /// </summary>
    public enum SFFileActivityAction
    {
        Synced
    }

    /// <summary>
    /// The error code of a file in the shell's activity list.
    /// </summary>
    public enum SfErrorCode
    {
        ERR_SUCCESS
    }

    /// <summary>
    /// last_old_auth reuses 3, the same value as win_sso, so parsing 3 back to a name may yield
    /// either one, and switch statements cannot list both.
    /// </summary>
    public enum SfAuthenticationType
    {
        // Custom Z1FQDN/adfs/services/trust/2005/usernamemixed authentication
        // endpoint is automatically designated as Saml if spc claim is returned and AD otherwise.
        // Ui Prompt is hosted in WebView and Token is then posted to the server -> Complete Auth flow in V3 Adapter
        meldarix = 0,
        saml = 1,
        win_ad = 2,
        win_sso = 3,
        /// <summary>
        /// Values up to and including this bound are the older kinds; the OAuth kinds start at 4.
        /// </summary>
        last_old_auth = 3,

        //shared clients that work on OAuth Implicit grant
        //Ui Prompt is hosted in EmbeddedBrowser
        //Client returns oauth token without user name
        //Useful for client first scenarios when shared client is piggybacking on the primary client authentication
        //It is also used when we want to show a better user experience
        oauth_meldarix = 4,

        //User Agent based OAuth Implicit grant flows for mobile.
        //Ui prompt is hosted in EmbeddedBrowser
        //Currently we rely on the server to determine the username/password or claims based flow.
        //Once we get the final redirect URL we inspect and get the details.
        //OAuth_SAML and OAuth_win_AD are expected to be returned only in this scenario
        oauth_saml = 5,
        oauth_win_ad = 6,
        oauth_win_sso = 7,
        oauth_saml_forms = 8,

        // The names the sign-in code uses for the kinds above; the last two have none.
        Forms = meldarix,
        UsernamePassword = meldarix,
        MeldaRixSaml = saml,
        ADFS = win_ad,
        AD_FS = win_ad,
        MeldaRixSsoWindows = win_sso,
        SamlIntegrated = win_sso,
        OAuth = oauth_meldarix,
        PassiveAuth = oauth_saml,
        Obrotro = 9,
        MeldaRixSsoSAuth = 10,
    };
    /// <summary>
    /// File State that has been persisted into db and notified to UI
    /// </summary>
    [FlagsAttribute]
    public enum SfFileState : UInt32
    {
        file_synced = 0x01,
        file_conflict = 0x02,
        file_in_progress = 0x04,
        file_excluded = 0x08,
        file_error = 0x10,
        file_in_queue = 0x20,
        file_checkedout_byothers = 0x40,
        file_checkedout_byself = 0x80,
        file_access_denied = 0x100,
        file_network_error = 0x200,

        // The names the engine uses for the states above.
        Normal = file_synced,
        Synced = file_synced,
        OK = file_synced,
        Online = file_synced,
        OutDuplicate = file_conflict,
        InProgress = file_in_progress,
        TransferInProgress = file_in_progress,
        Uploading = file_in_progress,
        Excluded = file_excluded,
        Error = file_error,
        ErrorDownloadFailed = file_error,
        ErrorFileMissingInCloudStorage = file_error,
        ErrorRestrictedOrViewOnlyFile = file_error,
        Pending = file_in_queue,
        Local = file_in_queue,
        Locked = file_checkedout_byothers,
        CheckedOutToOther = file_checkedout_byothers,
        // A file checked out by another user is kept read-only.
        SFS_FROZEN = file_checkedout_byothers,
        CheckedOut = file_checkedout_byself,
        CheckedOutToMe = file_checkedout_byself,
        DownloadCheckedOutOnline = file_checkedout_byself,
        DownloadCheckedOutOffline = file_checkedout_byself,
        AccessDenied = file_access_denied,
        NetworkError = file_network_error,
    };

}

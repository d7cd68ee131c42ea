namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// Error codes from ApiV3 API calls
    /// </summary>
    public enum ApiErrorCode
    {
        /// <summary>
        /// Zero is the default for an unset code, so a new value must never reuse it.
        /// </summary>
        None = 0,

        PlatformError = 1,

        AccessDenied = 2,

        MethodNotAllowed = 3,

        ServiceUnavailable = 4,

        QuotaExceeded = 5,

        notfound = 6,

        AuthFailed = 7,

        ProxyAuthFailed = 8,

        ZoneAuthFailed = 9,

        Conflict = 10,

        DeviceLocked = 11,

        DeviceWiped = 12,

        AccountMaintenance = 13,

        BadParameters = 14,

        CancellationRequested = 15,

        ApiClientInternalError = 16,

        /// <summary>
        /// Codes are numbered in sequence; an added code should take the next number so existing
        /// stored values keep their meaning.
        /// </summary>
        NetworkError = 17,

        FileExceedsMaxSize = 18,

        /// <summary>
        /// Fallback value to use when existing codes don't apply.
        /// This way, we can use exhaustive matching.
        /// </summary>
        Unknown = 19,

        InvalidOperation = 20,

        // Other names of the codes above, as callers use them.
        AuthEpNeeded = AuthFailed,
        WebAuthenticationError = AuthFailed,
        OAuthNeeded = ZoneAuthFailed,
        LogonFailed = ZoneAuthFailed,
        Internal = PlatformError,
        NotAllowed = MethodNotAllowed,
        ServerBusy = ServiceUnavailable,
        TargetNotFound = notfound,
        EntityNotFound = notfound,
        CICOConflict = Conflict,
        Maintenance = AccountMaintenance,
        Cancelled = CancellationRequested,
        Network = NetworkError,
        TransferSizeExceeded = FileExceedsMaxSize
    }
}

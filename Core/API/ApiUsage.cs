namespace JalvaRa.API
{
    /// <summary>
    /// Why an API call is made, and for which root; sent with the call for usage reporting.
    /// </summary>
    public class ApiUsage
    {
        public SyncReason Reason { get; set; }
        public RootFolderType? RootFolderType { get; set; }

        public static ApiUsage UI => new ApiUsage { Reason = SyncReason.UI };
        public static ApiUsage IPC => new ApiUsage { Reason = SyncReason.IPC };
        public static ApiUsage Other => new ApiUsage { Reason = SyncReason.Other };
    }
}

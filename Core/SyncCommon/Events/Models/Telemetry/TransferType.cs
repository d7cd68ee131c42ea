namespace SyncCommon.Events.Models.Telemetry
{
    /// <summary>
    /// Members have implicit values counting from 0, so reordering changes stored or reported
    /// numbers.
    /// </summary>
    public enum TransferType
    {
        FileDownload,
        FileDownloadThreaded,
        BulkDownload,
        FileUpload,
        FileUploadThreaded,

        // The engine reports the mode of a transfer, whichever its direction.
        Normal = 5,
        Threaded = 6,
        ReadToEnd = BulkDownload
    }
}

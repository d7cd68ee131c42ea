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
        FileUploadThreaded
    }
}

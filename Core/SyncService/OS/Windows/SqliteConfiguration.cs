namespace SyncService.OS.Windows
{
    internal class SqliteConfiguration : ISqliteConfiguration
    {
        internal static ISqliteConfiguration Instance = new SqliteConfiguration();
        public string AdditionalConnectionStringOptions
        {
            get
            {
                //We need a pool of a least 12 connections due to how VFE connections can get overwhelmed when we spin up a large
                //number of uploads and downloads at once on the FileTransferExecutionManager (MeldaRix.Api.Client) or on the AsyncHttpRequest (MeldaRix.Api.Mobile)
                const string poolOptions = "Pooling=True;Max Pool Size=12;";

                const string walOptions = "journal mode=WAL;";

                // This is appended to the connection string with WAL first and then the pool cap,
                // giving "journal mode=WAL;Pooling=True;Max Pool Size=12;".
                return walOptions + poolOptions;
            }
        }
    }
}

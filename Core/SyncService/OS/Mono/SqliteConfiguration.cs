/*
 * Supplies the extra SQLite connection-string options used under Mono, which is write-ahead-log
 * journaling only, through a shared static Instance.
 */
namespace SyncService.OS.Mono
{
    internal class SqliteConfiguration : ISqliteConfiguration
    {
        public static ISqliteConfiguration Instance = new SqliteConfiguration();
        public string AdditionalConnectionStringOptions
        {
            get
            {
                const string walOptions = "journal mode=WAL;";
                
                return walOptions;
            }
        }
    }
}

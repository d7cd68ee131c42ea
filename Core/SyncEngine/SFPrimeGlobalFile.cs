/*
 * Wraps one row from the Files query, reading columns by position in the order FilePath, ID,
 * ActionDateTicks, ErrorCode, Creator, CreatedBySelf. Null ticks become 0, a null error code
 * becomes enum value 0, and a null CreatedBySelf becomes false.
 */
using System;
using System.Data;
using System.IO;

namespace JalvaRa.SyncEngine
{
    public class SFPrimeGlobalFile
    {
   
        public SFPrimeGlobalFile(DataRow row)
        {
            FullFilePath = row[0].ToString();
            ID = row[1].ToString();
            // FileName is derived from the path, not read from a column.
            FileName = Path.GetFileName(FullFilePath);
            ActionDateUtcTicks = row.IsNull(2) ? 0L : Convert.ToInt64(row[2]);
            ErrorCode = (FileErrorCode)Enum.ToObject(typeof(FileErrorCode), row.IsNull(3) ? 0 : Convert.ToInt32(row[3]));
            Creator = row[4].ToString();
            CreatedBySelf = !row.IsNull(5) && Convert.ToBoolean(row[5]);
        }

        public string FullFilePath { get; private set; }
        public string FileName { get; private set; }
        public string ID { get; private set; }
        public long ActionDateUtcTicks { get; private set; }
        public FileErrorCode ErrorCode { get; private set; }
        public string Creator { get; private set; }
        public bool CreatedBySelf { get; internal set; }
    }
}

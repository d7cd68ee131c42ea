/*
 * Holds one sync job: folder id, local path and excluded folder ids, which OutputExcludedFolderIds
 * joins with commas, so "a" and "b" give "a,b".
 */
using System.Collections.Generic;

namespace Obrotro.Sync.Unlink.Models
{
    internal class SyncJob
    {
        public string FolderId { get; set; }

        public string LocalFolderPath { get; set; }

        public string OutputExcludedFolderIds => string.Join(",", ExcludedFolderIds);

        public List<string> ExcludedFolderIds { get; } = new List<string>();
    }
}

/*
 * Exposes a nullable sync reason and root folder type; SyncQueryMetadata implements both.
 */
using JalvaRa.API;

namespace Obrotro.Sync.Service.Authentication
{
  public interface IApiUsageMetadata
  {
    SyncReason? Reason { get; }
    RootFolderType? RootFolderType { get; }
  }
}

/*
 * Extends query metadata with a sync reason and root folder type, set fluently from an ApiUsage.
 * The extension method converts any metadata: null yields a new instance, an existing
 * SyncQueryMetadata is returned unchanged, and anything else copies only IsExpectedToThrow.
 */
using MeldaRix.Api.Client.Requests;
using JalvaRa.API;

namespace Obrotro.Sync.Service.Authentication
{
  public class SyncQueryMetadata : QueryMetadata, IApiUsageMetadata
  {
    public SyncReason? Reason { get; private set; }
    public RootFolderType? RootFolderType { get; private set; }

    public SyncQueryMetadata WithApiUsage(ApiUsage apiUsage)
    {
      Reason = apiUsage.Reason;
      RootFolderType = apiUsage.RootFolderType;
      return this;
    }

    public SyncQueryMetadata WithBaseMetadata(QueryMetadata metadata)
    {
      IsExpectedToThrow = metadata.IsExpectedToThrow;
      return this;
    }
  }

  public static class QueryMetadataExtensions
  {
    public static SyncQueryMetadata SyncQueryMetadata(this QueryMetadata queryMetadata)
    {
      if (queryMetadata == null)
      {
        return new SyncQueryMetadata();
      }

      // The same instance comes back, so later With calls change the caller's metadata object.
      var syncQueryMetadata = queryMetadata as SyncQueryMetadata;
      if (syncQueryMetadata != null)
      {
        return syncQueryMetadata;
      }

      return new SyncQueryMetadata().WithBaseMetadata(queryMetadata);
    }
  }
}

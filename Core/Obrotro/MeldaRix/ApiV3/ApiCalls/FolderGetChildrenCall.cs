/*
 * Builds the request for a folder's children and turns the returned feed into directory entries,
 * keeping at most one file per stream ID. Query addresses the folder through FolderId and
 * ZKProxyUriBase and narrows the feed to folders when FoldersOnly is set. Result splits the feed
 * into folders, files with a stream ID and files without one, keeps the latest-created file of
 * each stream ID group, and wraps every kept item in an ItemGetResponse.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Filters;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class FolderGetChildrenCall : IApiCall<ODataFeed<Item>, IList<DirectoryEntry4>>
    {
        public string FolderId { get; set; }
        public bool FoldersOnly { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery<ODataFeed<Item>> Query(IInternalMeldaRixClient api)
        {
            var query = api.Items.GetChildren(api.Items.GetUri(FolderId, ZKProxyUriBase)).SelectItemInfo();

            if (FoldersOnly)
            {
                // The filter goes on the query itself, so non-folder children are excluded from
                // the feed rather than dropped afterwards in Result.
                query = query.Filter(new TypeFilter("MeldaRix.Api.Models.Folder"));
            }

            return query;
        }

        public IList<DirectoryEntry4> Result(ODataFeed<Item> children)
        {
            var items = children.Feed;
            var folders = new List<Folder>();
            var filesWithStreamId = new List<File>();
            var filesWithNoStreamId = new List<File>();

            // Items that are neither File nor Folder fall through both branches and are left out
            // of the returned list.
            foreach (var item in items)
            {
                if (item is File)
                {
                    if (!string.IsNullOrEmpty(item.StreamID))
                    {
                        filesWithStreamId.Add(item as File);
                    }
                    else
                    {
                        filesWithNoStreamId.Add(item as File);
                    }
                }
                else if (item is Folder)
                {
                    folders.Add(item as Folder);
                }
            }

            // Example: two files with StreamID "s1", one created at 10:00 and one with no
            // CreationDate; the missing date counts as DateTime.MinValue, so the 10:00 file is
            // kept.
            var uniqueFiles =
                filesWithStreamId.GroupBy(f => f.StreamID)
                    .Select(filesWithSameStreamId => filesWithSameStreamId.MaxBy(f => f.CreationDate ?? default(DateTime)));

            // Output order is all folders first, then one file per stream ID, then every file
            // without a stream ID.
            return folders.Cast<Item>()
                .Concat(uniqueFiles)
                .Concat(filesWithNoStreamId)
                .Select(item => new ItemGetResponse(item))
                .Cast<DirectoryEntry4>()
                .ToList();
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateFolderId(FolderId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FolderGetChildren: FolderId='{0}' FoldersOnly='{1}'", FolderId, FoldersOnly);
        }
    }
}

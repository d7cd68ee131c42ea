/*
 * Looks up one item either by its ID or by its path and returns it as a DirectoryEntry4. Query
 * chooses how to address the item from which properties are set, and ValidateParameters accepts
 * the call when either the ID or the path passes validation.
 */
using System;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Filters;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class ItemGetCall : IApiCall<Item, DirectoryEntry4>
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string ZKProxyUriBase { get; set; }
        public string ZKProxyUri { get; set; }

        public IQuery<Item> Query(IInternalMeldaRixClient api)
        {
            IQuery<Item> query = null;

            // Id takes precedence; Path is used only when Id is null or empty.
            if (!String.IsNullOrEmpty(Id))
            {
                query = api.Items.Get(api.Items.GetUri(Id, ZKProxyUriBase));
            }
            else if (!String.IsNullOrEmpty(Path))
            {
                if (string.IsNullOrEmpty(ZKProxyUri))
                {
                    // Remote SharePoint Item by Path
                    query = api.Items.ByPath(Path);
                }
                else
                {
                    // ZK Item by Path
                    int indexOfFirstSlashAfterTenancyId = Path.IndexOf('/', 1);
                    string pathWithoutTenancyId = string.Empty;
                    if (indexOfFirstSlashAfterTenancyId > 0)
                    {
                        pathWithoutTenancyId = Path.Substring(indexOfFirstSlashAfterTenancyId);
                    }
                    else
                    {
                        pathWithoutTenancyId = "/";
                    }

                    query = api.Items.ByPath(new Uri(ZKProxyUri), pathWithoutTenancyId);
                }
            }

            // Reaching this line needs a non-empty Id or Path, because those are the only branches
            // that set the query.
            return query.SelectItemInfo();
        }

        public DirectoryEntry4 Result(Item result)
        {
            return new ItemGetResponse(result);
        }

        public bool ValidateParameters()
        {
            bool paramsPresent = false;
            // The |= operator evaluates both checks and passes if either the ID or the path is
            // valid.
            paramsPresent |= ParameterValidation.ValidateItemId(Id);
            paramsPresent |= ParameterValidation.ValidateItemPath(Path);
            return paramsPresent;
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall ItemGet: Id='{0}' Path='{1}'", Id, Path);
        }
    }
}

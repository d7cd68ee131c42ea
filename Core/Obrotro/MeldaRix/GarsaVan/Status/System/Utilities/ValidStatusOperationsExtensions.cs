/*
 * Lets a whole operation-to-status map be merged into another. The default transition groups are
 * combined this way.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Utilities
{
    public static class ValidStatusOperationsExtensions
    {
        public static void Add(this Dictionary<Operation, SystemStatus> dict,
            Dictionary<Operation, SystemStatus> dictItemsToAdd)
        {
            foreach (KeyValuePair<Operation, SystemStatus> item in dictItemsToAdd)
            {
                // `Dictionary.Add` throws on a key already present, so overlapping groups fail
                // loudly instead of one target silently replacing another.
                dict.Add(item.Key, item.Value);
            }
        }
    }
}

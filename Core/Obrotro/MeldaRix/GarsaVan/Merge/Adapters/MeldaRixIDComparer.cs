using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    /// <summary>
    /// Compares MeldaRix file.id and folder.id values. The recommended comparer for all remote file.id and remote folder.id usages
    /// </summary>
    internal static class MeldaRixIDComparer
    {
        /// <summary>
        /// Remote IDs match regardless of case, using an ordinal rather than culture-sensitive
        /// comparison.
        /// </summary>
        public static IEqualityComparer<string> Comparer
        {
            get { return StringComparer.OrdinalIgnoreCase; }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    /// <summary>
    /// Compares MeldaRix file names and folder names. The recommended comparer for all remote file and remote folder name usages
    /// </summary>
    internal static class MeldaRixNameComparer
    {
        /// <summary>
        /// Remote names match regardless of case, using an ordinal rather than culture-sensitive
        /// comparison.
        /// </summary>
        public static IEqualityComparer<string> Comparer
        {
            get { return StringComparer.OrdinalIgnoreCase; }
        }
    }
}

using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    namespace Merge.Adapters
    {
        /// <summary>
        /// Since as far as we know, Windows and Mac os cannot be both currently, so managing their similarty differences, like case, and unicode normal form
        /// in one class, this class should not have much state. Within one os, path should not differ much.
        /// </summary>
        interface IFileSystemPathSettings
        {
            /// <summary>
            /// Normalize and Comparer together decide when two names denote the same path on this
            /// OS.
            /// </summary>
            string Normalize(string name);
            IEqualityComparer<string> Comparer { get; }
        }
    }
}

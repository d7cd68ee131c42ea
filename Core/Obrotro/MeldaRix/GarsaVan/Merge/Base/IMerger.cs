/*
 * Returns the merged list of children for a given parent item.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Base
{
    interface IMerger<T>
    {
        List<T> MergeChildren(T parent);
    }
}

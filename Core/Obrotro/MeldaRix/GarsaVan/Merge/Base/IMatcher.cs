/*
 * Pairs the items of two lists of different types into a MatchResult.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Base
{
    interface IMatcher<T1, T2>
    {
        MatchResult<T1, T2> Match(IList<T1> list1, IList<T2> list2);
    }
}

/*
 * Event arguments that carry a root uid and a flag saying whether a flush is expected.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    internal class PrimeFlushStateArgs : EventArgs
    {
        public UInt64 RootUid;
        public Boolean FlushExpected;
    }
}

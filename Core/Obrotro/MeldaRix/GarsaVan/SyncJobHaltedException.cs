/*
 * An exception with no message or data; callers can tell it apart only by its type.
 */
using JalvaRa.Diagnostics;
using System;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncJobHaltedException : Exception
    {
        public SyncJobHaltedException()
        {
        }
    }
}

/*
 * Exception with no message, created by the health reporter when a hang is detected on Mono.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncHealthException : Exception
    {
        public SyncHealthException()
        {
        }
    }
}

using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Environment = System.Environment;

namespace Obrotro.MeldaRix.GarsaVan.Overlays
{
    public enum Overlay
    {
        /// <summary>
        /// Values run 0 to 5 by position, so reordering changes them.
        /// </summary>
        Synced, InProgress, Error, Excluded, CheckedOut, AccessDenied,

        /// <summary>
        /// No overlay: what a cleared or unknown path reports.
        /// </summary>
        None
    }
}

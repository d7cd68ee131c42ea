/*
 * Holds per-item sync flags and states: paused, version support, file state, checked-out state.
 */
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncItem
    {
        public bool Paused { get; set; }
        public bool SupportVersion { get; set; }
        public SfFileState FileState { get; set; }
        public SFCheckedOutState CicoState { get; set; }
    }
}

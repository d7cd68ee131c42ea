/*
 * Plain ISyncEvent with a details string that stays null unless a caller sets it.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;

public class MeldarixClientUpdateNeededEvent : ISyncEvent
{
    public string SyncStateChangeDetails { get; set; }
}

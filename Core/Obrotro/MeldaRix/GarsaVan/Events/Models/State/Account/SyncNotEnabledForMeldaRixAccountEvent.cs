/*
 * State-change event with no data; its type is the message.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account
{
    public class SyncNotEnabledForMeldaRixAccountEvent : ISyncStateChangeEvent
    {
    }
}

/*
 * Adds a subscription id and an event count to the base event's fields.
 */
using MeldaRix.Api.Client.Models;
using System;

namespace MeldaRix.Ens.Client
{
    public class EnsSubscriptionEvent : EnsEvent
    {
        public String SubscriptionId { get; set; }
        public long EventCount { get; set; }
    }
}

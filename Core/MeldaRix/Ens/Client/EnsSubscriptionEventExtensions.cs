/*
 * Extracts a 36-character id from a subscription event's Instance string, giving empty for null or
 * whitespace.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Ens.Client
{
    public static class EnsSubscriptionEventExtensions
    {
        public static String GetItemIdFromInstance( this EnsSubscriptionEvent ensSubscriptionEvent)
        {
            if (string.IsNullOrWhiteSpace(ensSubscriptionEvent.Instance))
            {
                return string.Empty;
            }            

            // Takes the 36 characters just before the final one: a 50-character Instance yields
            // Substring(13, 36).
            return ensSubscriptionEvent.Instance.Substring(ensSubscriptionEvent.Instance.Length - 37, 36);
        }
    }
}

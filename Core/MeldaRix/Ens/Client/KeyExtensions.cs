using System;
using System.Linq;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Ens.Client
{
    public static class KeyExtensions
    {
        /// <summary>
        /// Deterministic way of getting a key from an arbitrary string.
        /// </summary>
        /// <param name="idIn"></param>
        /// <returns>String.Empty if the input is null or whitespace, otherwise the key</returns>
        public static String ToKey( this String idIn)
        {
            if (String.IsNullOrWhiteSpace(idIn))
            {
                return String.Empty;
            }
            // Trimming and lower-casing invariantly make " AbC " and "abc" give the same key
            // "abc", whatever the current culture.
            return idIn.Trim().ToLowerInvariant();

        }
        /// <summary>
        /// Same normalisation as the string overload, so a token and an id taken from elsewhere
        /// compare equal as keys.
        /// </summary>
        public static String ToKey(this EnsSubscriptionToken token)
        {
            if (token == null || String.IsNullOrWhiteSpace(token.EntityId))
            {
                return String.Empty;
            }
            return token.EntityId.Trim().ToLowerInvariant();
        }
        /// <summary>
        /// Spelled Tokey, so callers must use this exact casing.
        /// </summary>
        public static String Tokey(this Item item)
        {
            if (item == null || String.IsNullOrWhiteSpace(item.Id))
            {
                return String.Empty;
            }
            return item.Id.Trim().ToLowerInvariant();

        }

    }
}

/*
 * Adds a Dispose extension to any non-generic sequence that disposes each item implementing
 * IDisposable and leaves the other items alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Extensions
{
    public static class CollectionExtenions
    {
        /// <summary>
        ///  Disposes all disposable collections.
        /// </summary>
        /// <param name="sequence"> Sequence of enumerables.</param>
        public static void Dispose(this IEnumerable sequence)
        {
            foreach (var item in sequence)
            {
                // Null items and items that are not disposable make the cast yield null and are
                // skipped, so mixed sequences are allowed.
                var disposable = item as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                    disposable = null;
                }
            }
        }
    }
}

/*
 * Exception that carries a collection of item names; the message-only constructor supplies an
 * empty collection, so ItemsToBeRemoved is not null in that case.
 */
using System;
using System.Collections.Specialized;

namespace Obrotro.MeldaRix.GarsaVan.Utils {
	public class RemoveItemsFromPrimeException : Exception {
		public StringCollection ItemsToBeRemoved { get; }
		public RemoveItemsFromPrimeException( string message ) : base( message ) { ItemsToBeRemoved = new StringCollection(); }
		public RemoveItemsFromPrimeException( string message, StringCollection itemsToBeRemoved ) : base( message ) { ItemsToBeRemoved = itemsToBeRemoved; }
	}
}

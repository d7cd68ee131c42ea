/*
 * Abstract key whose equality and hash are defined by subclasses, so the collections can look up
 * transfers by file.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
	abstract class TransferEquatable : IEquatable<TransferEquatable>
	{
		public abstract bool Equals(TransferEquatable other);

		public abstract override bool Equals(object obj);

		public abstract override int GetHashCode();
	}
}

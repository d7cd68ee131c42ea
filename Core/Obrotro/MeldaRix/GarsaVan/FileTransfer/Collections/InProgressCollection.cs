/*
 * Holds running transfers in a set and indexes each one under every one of its file keys, so a
 * caller can ask whether a file is already being transferred, and by which transfer.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections
{
    class InProgressCollection
    {
        private HashSet<Transfer> transfers =
            new HashSet<Transfer>();

        private Dictionary<TransferEquatable, Transfer> transfersByFile =
            new Dictionary<TransferEquatable, Transfer>();

        /// <summary>
        /// Returns the live set, so changing the collection while walking it makes the enumeration
        /// throw.
        /// </summary>
        public IEnumerable<Transfer> Transfers { get { return transfers; } }
        public int Count { get { return transfers.Count; } }

        public void Add(Transfer transfer)
        {
            transfers.Add(transfer);
            // Dictionary.Add throws if a key is already present, so two running transfers cannot
            // share a file key.
            foreach (var key in transfer.EquatableKeys)
                transfersByFile.Add(key, transfer);
        }
        public void Remove(Transfer transfer)
        {
            transfers.Remove(transfer);
            foreach (var key in transfer.EquatableKeys)
                transfersByFile.Remove(key);
        }
        public bool ContainsKey(TransferEquatable fileKey)
        {
            return transfersByFile.ContainsKey(fileKey);
        }
        public bool TryGetTransfer(TransferEquatable fileKey, out Transfer transfer)
        {
            return transfersByFile.TryGetValue(fileKey, out transfer);
        }
    }
}

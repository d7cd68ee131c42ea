/*
 * A counted batch of single-file transfers, where TryAdd may refuse an item, combined into one
 * Transfer.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections
{
    interface ITransferBatch : IEnumerable<SingleFileTransfer>
    {
        int Count { get; }
        bool TryAdd(SingleFileTransfer transfer);
        Transfer ToTransfer();
    }
}

/*
 * Batch-level operations (equality keys, deletion from the global database, undoing progress) fan
 * out to the individual transfers that the subclass exposes. The sync job is looked up by the
 * shared local parent folder.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    abstract class BatchTransfer : Transfer
    {
        public string LocalParentFolderPath { get; set; }
        public string MeldaRixParentFolderId { get; set; }
        public abstract IEnumerable<SingleFileTransfer> Transfers { get; }
        public override IEnumerable<TransferEquatable> EquatableKeys => Transfers.Select(t => t.EquatableKey);
        public override void DeleteFromPrimeGlobalDataBase()
        {
            foreach (var transfer in Transfers)
            {
                transfer.DeleteFromPrimeGlobalDataBase();
            }
        }
        public override void UndoProgress()
        {
            foreach (var transfer in Transfers)
            {
                transfer.UndoProgress();
            }
        }

        protected override SyncJob GetJob()
        {
            return GetJob(Queue.GetSyncEngineService(), LocalParentFolderPath);
        }
    }
}

/*
 * Keeps waiting single-file transfers in arrival order, with a key index for direct removal and
 * lookup. Eligible yields, in order, each pending transfer that is ready and whose file is not
 * already in progress. While walking, it drops stopped or cancelled transfers from the queue, and
 * disposing the walk then undoes their progress and deletes their global records on background
 * tasks. Transfers it passes over because they are busy or not ready stay queued.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections
{
    class PendingCollection
    {
        /// <summary>
        /// GetEnumerator returns the same enumerator instance every time, so one filter supports a
        /// single pass.
        /// </summary>
        class EligiblePendingFilter : IEnumerable<SingleFileTransfer>
        {
            class EligiblePendingEnumerator : IEnumerator<SingleFileTransfer>
            {
                private PendingCollection pending;
                private InProgressCollection inProgress;
                private LinkedListNode<SingleFileTransfer> node;
                private LinkedListNode<SingleFileTransfer> next;
                private List<SingleFileTransfer> removedBeforeCompletion = new List<SingleFileTransfer>();

                public EligiblePendingEnumerator(PendingCollection pending, InProgressCollection inProgress)
                {
                    this.pending = pending;
                    this.inProgress = inProgress;
                    // next holds the node to inspect on the following MoveNext, so the node just
                    // yielded is not checked again.
                    this.next = pending.transfers.First;
                }

                public SingleFileTransfer Current { get { return node.Value; } }

                object IEnumerator.Current { get { return Current; } }

                public bool MoveNext()
                {
                    node = next;

                    while (node != null)
                    {
                        // Taken before any removal, because a removed node no longer links to the
                        // rest of the list.
                        next = node.Next;

                        var transfer = node.Value;
                        if (transfer.IsJobStopped() || transfer.CancellationTokenSource.IsCancellationRequested)
                        {
                            pending.transfers.Remove(node);
                            // Dropped from both the list and the key index so the two stay in
                            // step; the cleanup waits until Dispose.
                            pending.transferNodesByFile.Remove(transfer.EquatableKey);
                            removedBeforeCompletion.Add(transfer);
                        }
                        else if (!inProgress.ContainsKey(transfer.EquatableKey) &&
                                transfer.IsReadyToTransfer)
                        {
                            break;
                        }

                        node = next;
                    }

                    // The yielded transfer stays in the queue; the walk only removes stopped or
                    // cancelled ones.
                    return node != null;
                }

                /// <summary>
                /// A foreach disposes the enumerator when its loop ends or breaks, so cleanup for
                /// dropped transfers runs then, not during the walk.
                /// </summary>
                public void Dispose()
                {
                    foreach (var transfer in removedBeforeCompletion)
                    {
                        OnRemovedFromQueue(transfer);
                    }
                    removedBeforeCompletion.Clear();
                }

                private static void OnRemovedFromQueue(SingleFileTransfer transferNotCompleted)
                {
                    // The work runs on a separate task that is handed to IgnoreExceptions and not
                    // awaited.
                    Task.Factory.StartNew(arg =>
                    {
                        var transfer = (SingleFileTransfer)arg;
                        transfer.UndoProgress();
                        transfer.DeleteFromPrimeGlobalDataBase();
                    },
                    transferNotCompleted).IgnoreExceptions();
                }

                public void Reset()
                {
                    throw new System.NotSupportedException();
                }
            }

            IEnumerator<SingleFileTransfer> enumerator;

            public EligiblePendingFilter(PendingCollection pending, InProgressCollection inProgress)
            {
                this.enumerator = new EligiblePendingEnumerator(pending, inProgress);
            }

            public IEnumerator<SingleFileTransfer> GetEnumerator()
            {
                return enumerator;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// The linked list keeps first-in, first-out order and allows any node to be removed in
        /// constant time once the index supplies it.
        /// </summary>
        private LinkedList<SingleFileTransfer> transfers =
           new LinkedList<SingleFileTransfer>();

        private Dictionary<TransferEquatable, LinkedListNode<SingleFileTransfer>> transferNodesByFile =
           new Dictionary<TransferEquatable, LinkedListNode<SingleFileTransfer>>();

        public int Count { get { return transfers.Count; } }

        public void Add(SingleFileTransfer transfer)
        {
            var node = transfers.AddLast(transfer);
            // Dictionary.Add throws on a duplicate key, so one file can have only one pending
            // transfer.
            transferNodesByFile.Add(transfer.EquatableKey, node);
        }

        public void Remove(SingleFileTransfer transfer)
        {
            var key = transfer.EquatableKey;
            // The indexer throws KeyNotFoundException if the transfer is not queued, before
            // anything is removed.
            var node = transferNodesByFile[key];

            transfers.Remove(node);
            transferNodesByFile.Remove(key);
        }

        public IEnumerable<SingleFileTransfer> Transfers { get { return transfers; } }

        /// <summary>
        /// The out parameter is the base Transfer type, matching
        /// InProgressCollection.TryGetTransfer.
        /// </summary>
        public bool TryGetTransfer(TransferEquatable fileKey, out Transfer transfer)
        {
            LinkedListNode<SingleFileTransfer> node;
            if (transferNodesByFile.TryGetValue(fileKey, out node))
            {
                transfer = node.Value;
                return true;
            }

            transfer = null;
            return false;
        }

        /// <summary>
        /// Each call builds a new filter and enumerator that start at the head of the queue.
        /// </summary>
        public IEnumerable<SingleFileTransfer> Eligible(InProgressCollection inProgress)
        {
            return new EligiblePendingFilter(this, inProgress);
        }
    }
}

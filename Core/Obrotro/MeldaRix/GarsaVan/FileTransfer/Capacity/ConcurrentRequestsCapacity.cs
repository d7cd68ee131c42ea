/*
 * Counts the requests claimed by added transfers; HasRoomFor always admits a transfer, but cuts
 * its request count to 2 when adding it would reach the soft limit.
 */
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Capacity
{
  internal class ConcurrentRequestsCapacity : ICapacity
  {
    private int currentRequests = 0;
    private int softMaxRequests;

    public ConcurrentRequestsCapacity(int maxTransfers)
    {
      // E.g. 3 transfers give a soft limit of 7.
      softMaxRequests = maxTransfers + 4;
    }

    public void Add(Transfer transfer)
    {
      currentRequests += transfer.TransferConfig.MaxConcurrentRequests;
    }

    public bool HasRoomFor(Transfer transfer)
    {
      if (transfer.TransferConfig.MaxConcurrentRequests >= 2 &&
          (currentRequests + transfer.TransferConfig.MaxConcurrentRequests) >= softMaxRequests)
      {
        transfer.TransferConfig.MaxConcurrentRequests = 2;
      }

      return true;
    }
  }
}

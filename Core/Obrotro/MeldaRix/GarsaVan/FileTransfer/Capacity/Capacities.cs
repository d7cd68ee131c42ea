/*
 * Two ICapacity limits on concurrent transfers: one caps the overall count, and the other caps the
 * count per zone. A zone gets the configured maximum only when it uses the cloud transfer thread
 * count, and one otherwise.
 */
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Capacity
{
    internal class TotalCapacity : ICapacity
    {
        private int currentTransferCount;
        private int maxTransferCount;

        public TotalCapacity(int maxTransfers)
        {
            maxTransferCount = maxTransfers;
        }

        public void Add(Transfer transfer)
        {
            currentTransferCount += 1;
        }

        /// <summary>
        /// Only checks; the caller records a started transfer with Add. With a maximum of 3, three
        /// Adds make this return false.
        /// </summary>
        public bool HasRoomFor(Transfer transfer)
        {
            return currentTransferCount < maxTransferCount;
        }
    }
    
    internal class ZoneCapacity : ICapacity
    {
        private int cloudMaxTransfers;
        /// <summary>
        /// Zone ids are plain dictionary keys, so letter case matters.
        /// </summary>
        private Dictionary<string, int> transferCountByZoneId;

        public ZoneCapacity(int maxTransfers)
        {
            cloudMaxTransfers = maxTransfers;
            transferCountByZoneId = new Dictionary<string, int>();
        }

        public void Add(Transfer transfer)
        {
            int count = 0;
            transferCountByZoneId.TryGetValue(transfer.Zone.Id, out count);

            transferCountByZoneId[transfer.Zone.Id] = count + 1;
        }

        public bool HasRoomFor(Transfer transfer)
        {
            int count = 0;
            transferCountByZoneId.TryGetValue(transfer.Zone.Id, out count);

            // A zone not seen yet counts as zero. E.g. a zone without the cloud thread count
            // allows one transfer: after one Add, 1 < 1 is false.
            return count < MaxTransfers(transfer.Zone);
        }

        private int MaxTransfers(Services.Zone zone)
        {
            return zone.UseCloudTransferThreadCount ? cloudMaxTransfers : 1;
        }
    }
}

/*
 * Contract for checking whether a Transfer fits and for recording an added one.
 */
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Capacity
{
    interface ICapacity
    {
        void Add(Transfer transfer);
        bool HasRoomFor(Transfer transfer);
    }
}

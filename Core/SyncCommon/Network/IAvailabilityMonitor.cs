/*
 * Exposes current network availability, raises an event when it changes, and can recheck on
 * demand.
 */
using System;

namespace SyncCommon.Network
{
    public interface IAvailabilityMonitor : IDisposable
    {
        bool NetworkAvailable { get; }
        event EventHandler<bool> NetworkAvailabilityChanged;
        void CheckNetwork();
    }
}

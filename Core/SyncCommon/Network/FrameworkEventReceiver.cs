using System;
using System.Net.NetworkInformation;
using SyncCommon.Utils;

namespace SyncCommon.Network
{
    /// <summary>
    /// A receiver of network notifications that uses the .NET <see cref="NetworkChange"/> static object to receive notifications.
    /// </summary>
    internal class FrameworkEventReceiver : IFrameworkEventReceiver
    {
        private bool _disposed;

        public bool NetworkAvailable { get; private set; }

        public AutoResetSignal Change { get; private set; } = new AutoResetSignal();

        private readonly object _lock = new object();

        public FrameworkEventReceiver()
        {
            // The starting state is computed before subscribing, so only later transitions away
            // from it raise Change.
            NetworkAvailable = AnyNetworkInterfaceAvailable();

            // Both events are static, so these handlers keep this instance reachable until Dispose
            // unsubscribes them.
            NetworkChange.NetworkAddressChanged += AddressChanged;
            NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            NetworkChange.NetworkAddressChanged -= AddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
        }

        private void AvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            NotifyNetworkChange(e.IsAvailable);
        }

        private void AddressChanged(object sender, EventArgs e)
        {
            // The address event carries no availability flag, so interfaces are re-scanned; it may
            // fire while the state stays the same.
            var networkIsAvailable = AnyNetworkInterfaceAvailable();

            NotifyNetworkChange(networkIsAvailable);
        }

        private void NotifyNetworkChange(bool newState)
        {
            try
            {
                var notify = false;

                lock (_lock)
                {
                    // Compare and store happen under one lock so two callbacks racing with the
                    // same new state signal only once.
                    notify = newState != NetworkAvailable;

                    NetworkAvailable = newState;
                }

                if (notify)
                {
                    // Set runs outside the lock; a waiter sees one signal per transition, not per
                    // event.
                    Change.Set();
                }
            }
            catch
            {
                /* Since this is an Event callback, we want to make sure that no exceptions get thrown or else there is potential to crash the application */
            }
        }

        private bool AnyNetworkInterfaceAvailable()
        {
            try
            {
                // A false system-wide check ends the scan early without enumerating interfaces.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }

                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var status = NetworkInterfaceAvailable(ni);

                    // A null result (Testing or Unknown) does not count as available and the scan
                    // moves on.
                    if (status == true)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                    /* Since this is an Event callback, we want to make sure that no exceptions get thrown or else there is potential to crash the application */
            }

            return false;
        }

        /// <summary>
        /// Returns null for states that cannot yet be judged, false for loopback and down states.
        /// </summary>
        private bool? NetworkInterfaceAvailable(NetworkInterface ni)
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                return false;
            }

            var status = ni.OperationalStatus;

            switch (status)
            {
                case OperationalStatus.Down:
                case OperationalStatus.Dormant:
                case OperationalStatus.NotPresent:
                case OperationalStatus.LowerLayerDown:
                    return false;
                case OperationalStatus.Testing:
                case OperationalStatus.Unknown:
                    return null;
                case OperationalStatus.Up:
                    IPInterfaceStatistics stats;
                    try
                    {
                        stats = ni.GetIPStatistics();
                    }
                    catch (NotImplementedException)
                    {
                        // Mono on Linux keeps no traffic counters; there Up alone decides.
                        return true;
                    }

                    // An Up interface that has not both sent and received bytes is not treated as
                    // usable.
                    return stats.BytesSent > 0 && stats.BytesReceived > 0;
                default:
                    // Any status outside the listed values throws; the caller's catch turns it
                    // into "not available".
                    throw new Exception(string.Format($"Unexpected {nameof(NetworkInterface)}.{nameof(NetworkInterface.OperationalStatus)} {ni.OperationalStatus}"));
            }
        }
    }
}

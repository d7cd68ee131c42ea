using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalvaRa.Diagnostics;
using SyncCommon.Utils;

namespace SyncCommon.Network
{
    /// <summary>
    /// The network is available when a network interface is up and the availability test passes.
    /// It is checked again on every change the framework reports and on every CheckNetwork call;
    /// while an interface is up but the test fails, it is checked again every RetryInterval.
    /// </summary>
    public class AvailabilityMonitor : IAvailabilityMonitor
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

        private readonly IAvailabilityTest _availabilityTest;
        private readonly IFrameworkEventReceiver _frameworkEventReceiver;
        private readonly AutoResetSignal _checkRequested = new AutoResetSignal();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private volatile bool _networkAvailable;

        public AvailabilityMonitor(IAvailabilityTest availabilityTest)
        {
            _availabilityTest = availabilityTest;
            _frameworkEventReceiver = new FrameworkEventReceiver();
            // Until the first test has run, the interfaces alone decide.
            _networkAvailable = _frameworkEventReceiver.NetworkAvailable;
            Task.Run(() => MonitorLoop());
        }

        public bool NetworkAvailable => _networkAvailable;

        public event EventHandler<bool> NetworkAvailabilityChanged;

        public void CheckNetwork()
        {
            _checkRequested.Set();
        }

        public void Dispose()
        {
            _stop.Cancel();
            _frameworkEventReceiver.Dispose();
            _availabilityTest.Dispose();
        }

        private async Task MonitorLoop()
        {
            // The waits are kept across rounds: a signal completes exactly one wait, so a new wait
            // each round would miss the signals that complete the old ones.
            var frameworkChange = _frameworkEventReceiver.Change.Wait();
            var checkRequest = _checkRequested.Wait();
            while (!_stop.IsCancellationRequested)
            {
                var interfaceUp = _frameworkEventReceiver.NetworkAvailable;
                var available = interfaceUp && await TestPasses();
                if (_stop.IsCancellationRequested)
                {
                    return;
                }

                if (available != _networkAvailable)
                {
                    _networkAvailable = available;
                    RaiseNetworkAvailabilityChanged(available);
                }

                var retry = Task.Delay(interfaceUp && !available ? RetryInterval : Timeout.InfiniteTimeSpan, _stop.Token);
                var woken = await Task.WhenAny(frameworkChange, checkRequest, retry);
                if (woken == frameworkChange)
                {
                    frameworkChange = _frameworkEventReceiver.Change.Wait();
                }
                else if (woken == checkRequest)
                {
                    checkRequest = _checkRequested.Wait();
                }
            }
        }

        private async Task<bool> TestPasses()
        {
            try
            {
                return await _availabilityTest.CheckNetworkUp();
            }
            catch (Exception e)
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                trace.Except(e);
                trace.Exit();
                return false;
            }
        }

        private void RaiseNetworkAvailabilityChanged(bool available)
        {
            try
            {
                NetworkAvailabilityChanged?.Invoke(this, available);
            }
            catch (Exception e)
            {
                // A failing subscriber must not end the monitoring.
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                trace.Except(e);
                trace.Exit();
            }
        }
    }
}

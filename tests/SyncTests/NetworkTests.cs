using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SyncCommon.Network;
using Xunit;

namespace SyncTests
{
    public class NetworkTests
    {
        private static bool Eventually(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            return condition();
        }

        [Fact]
        public void TheNetworkIsAvailableWhileTheAccountsCloudAnswers()
        {
            using (var cloud = new SignedInCloud())
            using (var monitor = new AvailabilityMonitor(new ApiTestUrl(cloud.Events)))
            {
                monitor.CheckNetwork();
                Assert.True(Eventually(() => monitor.NetworkAvailable));

                Directory.Delete(cloud.Store.Folder, true);
                monitor.CheckNetwork();
                Assert.True(Eventually(() => !monitor.NetworkAvailable));
            }
        }
    }
}

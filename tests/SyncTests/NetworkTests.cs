using System;
using System.IO;
using MeldaRix.Api.Client.LocalCloud;
using SyncCommon.Network;
using Xunit;

namespace SyncTests
{
    public class NetworkTests
    {
        /// <summary>
        /// CheckNetwork only starts the check, so the result is polled for rather than read
        /// straight after the call.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            return Wait.Until(condition, 10);
        }

        [Fact]
        public void TheNetworkIsAvailableOnlyWhileTheAccountsCloudAnswers()
        {
            using (var cloud = new SignedInCloud())
            using (var monitor = new AvailabilityMonitor(new ApiTestUrl(cloud.Events)))
            {
                // A folder that does not exist under the cloud folder variable is what takes the
                // network down here; setting it back to the store's folder brings it up again.
                Environment.SetEnvironmentVariable(CloudStore.FolderVariable, Path.Combine(cloud.Home.Root, "no cloud"));
                monitor.CheckNetwork();
                Assert.True(Eventually(() => !monitor.NetworkAvailable), "down");

                Environment.SetEnvironmentVariable(CloudStore.FolderVariable, cloud.Store.Folder);
                monitor.CheckNetwork();
                Assert.True(Eventually(() => monitor.NetworkAvailable), "up");
            }
        }
    }
}

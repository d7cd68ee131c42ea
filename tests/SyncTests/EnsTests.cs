using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Ens.Client;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace SyncTests
{
    public class EnsTests
    {
        [Fact]
        public void ASubscriberHearsOfItemsThatAnotherDeviceCreatesUnderItsFolderButNotOfItsOwn()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                var watchedId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Watched");
                var elsewhereId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Elsewhere");

                IInternalMeldaRixClient client;
                cloud.ClientProvider.TryGet(out client);
                var events = new BlockingCollection<EnsSubscriptionEvent>();
                var states = new BlockingCollection<ConnectionState>();
                using (var subscriber = new SubscriptionClient("test", client, null))
                {
                    subscriber.Initialize(new Dictionary<string, object>
                    {
                        { "SubscriberCallbacks", new SubscriberCallbacks { EventNotificationCallback = events.Add, ConnectionStateChangedCallback = states.Add } }
                    });
                    Assert.Equal(ConnectionState.Connected, subscriber.State);
                    // Only created, renamed and moved items under the watched folder are asked
                    // for.
                    subscriber.Subscribe(watchedId, EnsEventType.ItemCreated | EnsEventType.ItemRenamed | EnsEventType.ItemMoved, true);

                    // This device creates this folder itself, so no event may arrive for it.
                    var ownFolder = api.CreateFolderIfNecessary(watchedId, "Mine");
                    var otherDevice = cloud.OtherDevice();
                    // Created by another device, but outside the watched folder, so it is not
                    // reported.
                    otherDevice.Items.CreateFolder(otherDevice.Items.GetAlias(elsewhereId), new Folder { Name = "Not watched" })
                        .AddHeader("X-SFAPI-DeviceId", "device-B").Execute();
                    // This folder sits one level below the watched folder, inside this device's
                    // own folder. It is the one event expected.
                    var theirs = otherDevice.Items.CreateFolder(otherDevice.Items.GetAlias(ownFolder), new Folder { Name = "Theirs" })
                        .AddHeader("X-SFAPI-DeviceId", "device-B").Execute();

                    EnsSubscriptionEvent received;
                    Assert.True(events.TryTake(out received, TimeSpan.FromSeconds(10)));
                    Assert.Equal(EnsEventType.ItemCreated, received.EventType);
                    Assert.Equal(theirs.Id, received.GetItemIdFromInstance());
                    Assert.Equal("device-B", received.OriginatorDeviceId);
                    // Exactly one event arrives: the other two creations produce nothing within a
                    // second.
                    Assert.False(events.TryTake(out received, TimeSpan.FromSeconds(1)));
                }

                // Disposing the subscriber reports Disconnected through the state callback.
                Assert.Contains(ConnectionState.Disconnected, states);
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Xunit;

namespace SyncTests
{
    public class EventBusTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void HandlersGetEventsOfTheirTypeAndDerivedTypesByRuntimeType()
        {
            var service = SyncEventServiceFactory.Create();
            var stateChanges = new BlockingCollection<ISyncEvent>();
            var networkLosses = new BlockingCollection<ISyncEvent>();
            service.Subscribe(new List<ISyncEventHandler>
            {
                new SyncEventHandler<ISyncStateChangeEvent>(stateChanges.Add),
                new SyncEventHandler<NetworkUnavailableEvent>(networkLosses.Add)
            });

            // Typed as the interface so that dispatch must go by runtime type.
            ISyncEvent lost = new NetworkUnavailableEvent();
            service.Publish(lost);
            service.Publish(new SyncEngineInitializedEvent());
            service.Publish(new SyncPausedByUserEvent());

            ISyncEvent received;
            // NetworkUnavailableEvent also reaches the state-change handler, in publish order.
            Assert.True(stateChanges.TryTake(out received, Wait));
            Assert.Same(lost, received);
            // The initialized event never reaches this handler, so the next one is the pause.
            Assert.True(stateChanges.TryTake(out received, Wait));
            Assert.IsType<SyncPausedByUserEvent>(received);
            Assert.True(networkLosses.TryTake(out received, Wait));
            Assert.Same(lost, received);
            // The network handler gets the lost event once and nothing else.
            Assert.Empty(networkLosses);
        }

        [Fact]
        public void AThrowingHandlerDoesNotStopItsQueue()
        {
            var service = SyncEventServiceFactory.Create();
            var handled = new BlockingCollection<string>();
            service.Subscribe(new SyncEventHandler<SyncPausedByUserEvent>(e =>
            {
                handled.Add(e.SyncStateChangeDetails);
                if (e.SyncStateChangeDetails == "first")
                {
                    // It throws after recording, so the first event is still counted.
                    throw new InvalidOperationException("handler failed");
                }
            }));

            service.Publish(new SyncPausedByUserEvent { SyncStateChangeDetails = "first" });
            service.Publish(new SyncPausedByUserEvent { SyncStateChangeDetails = "second" });

            string received;
            Assert.True(handled.TryTake(out received, Wait));
            // The second event still arrives after the first handler threw.
            Assert.True(handled.TryTake(out received, Wait));
            Assert.Equal("second", received);
        }
    }
}

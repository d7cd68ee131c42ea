using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using SyncCommon.Network;
using Xunit;

namespace SyncTests
{
    public class StatusTests
    {
        /// <summary>
        /// Every wait for a status change fails after ten seconds, so an expected change that never
        /// comes fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The network test of these runs always passes; only the events drive the status.
        /// </summary>
        private class PassingTest : IAvailabilityTest
        {
            public Task<bool> CheckNetworkUp() => Task.FromResult(true);

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// One manager on a fresh event service per test, with every status change it publishes
        /// queued in order for the test to take.
        /// </summary>
        private sealed class Run : IDisposable
        {
            private readonly AvailabilityMonitor _monitor = new AvailabilityMonitor(new PassingTest());
            private readonly BlockingCollection<SystemStatus> _changes = new BlockingCollection<SystemStatus>();

            public Run()
            {
                Events = SyncEventServiceFactory.Create();
                // The handler is subscribed before the manager is created, so every change the
                // manager publishes is queued.
                Events.Subscribe(new SyncEventHandler<SyncSystemStatusChangeEvent>(e => _changes.Add(e.SystemStatus)));
                Manager = SystemStatusTransitionManagerFactory.Create(Events, _monitor);
            }

            public ISyncEventService Events { get; }

            public SystemStatusTransitionManager Manager { get; }

            /// <summary>
            /// Takes the oldest queued change. The assert fails if none arrives within the wait.
            /// </summary>
            public SystemStatus NextChange()
            {
                SystemStatus status;
                Assert.True(_changes.TryTake(out status, Wait), "no status change");
                return status;
            }

            /// <summary>
            /// Only the monitor is disposed here.
            /// </summary>
            public void Dispose()
            {
                _monitor.Dispose();
            }
        }

        [Fact]
        public void StateChangesOfARunMoveTheSystemStatusAlongTheTransitionMaps()
        {
            using (var run = new Run())
            {
                Assert.IsType<Initializing>(run.Manager.CurrentTopLevelSystemStatus);

                // Five events, and each one should produce exactly one change, taken in the same
                // order below.
                foreach (ISyncEvent e in new ISyncEvent[]
                {
                    new SyncEngineInitializedEvent(), new NetworkUnavailableEvent(), new NetworkAvailableEvent(),
                    new SyncPausedByUserEvent(), new SyncResumedByUserEvent()
                })
                {
                    run.Events.Publish(e);
                }

                var statuses = Enumerable.Range(0, 5).Select(i => run.NextChange()).ToList();
                Assert.IsType<Idle>(statuses[0]);
                Assert.IsType<NetworkFailing>(statuses[1]);
                // The network failure is the one step that counts as an error status.
                Assert.True(SystemStatusTransitionManager.IsSystemStatusErrorStatus(statuses[1]));
                Assert.IsType<Idle>(statuses[2]);
                Assert.IsType<PausedByUser>(statuses[3]);
                Assert.IsType<Idle>(statuses[4]);
                // The last published status is the very object the manager now holds, not just one
                // of the same type.
                Assert.Same(statuses[4], run.Manager.CurrentTopLevelSystemStatus);
            }
        }

        [Fact]
        public void AnOperationTheStatusDoesNotTakeChangesNothing()
        {
            using (var run = new Run())
            {
                // Initializing takes no network loss, and a paused sync no start of syncing.
                run.Events.Publish(new NetworkUnavailableEvent());
                run.Events.Publish(new SyncEngineInitializedEvent());
                Assert.IsType<Idle>(run.NextChange());

                run.Events.Publish(new SyncPausedByUserEvent());
                Assert.IsType<PausedByUser>(run.NextChange());
                // The Syncing state arrives while paused, so it changes nothing. The change taken
                // next is the Idle caused by the resume.
                run.Events.Publish(new SyncQueueStateChangeEvent(GarsaVanQueueState.Syncing));
                run.Events.Publish(new SyncResumedByUserEvent());
                Assert.IsType<Idle>(run.NextChange());
            }
        }

        [Fact]
        public void TheTransferQueueStartsAndEndsSyncing()
        {
            using (var run = new Run())
            {
                run.Events.Publish(new SyncEngineInitializedEvent());
                run.Events.Publish(new SyncQueueStateChangeEvent(GarsaVanQueueState.Syncing));
                run.Events.Publish(new SyncQueueStateChangeEvent(GarsaVanQueueState.Idle));

                // One change each for initialized, syncing and idle, taken in publish order.
                Assert.IsType<Idle>(run.NextChange());
                Assert.IsType<Syncing>(run.NextChange());
                Assert.IsType<Idle>(run.NextChange());
            }
        }
    }
}

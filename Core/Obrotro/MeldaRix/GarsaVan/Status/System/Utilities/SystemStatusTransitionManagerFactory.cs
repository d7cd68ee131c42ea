/*
 * Builds a `SystemStatusTransitionManager` through a fresh SimpleInjector container. The container
 * holds the given event service and network monitor as fixed instances.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
using SimpleInjector;
using SyncCommon.Network;

namespace Obrotro.MeldaRix.GarsaVan.Status.System.Utilities
{
    public class SystemStatusTransitionManagerFactory
    {
        public static SystemStatusTransitionManager Create(ISyncEventService eventService,
            AvailabilityMonitor networkMonitor)
        {
            var container = new Container();
            container.RegisterInstance(typeof(ISyncEventService), eventService);
            container.RegisterInstance(typeof(AvailabilityMonitor), networkMonitor);
            // `Verify` checks that the registrations can be resolved, and it throws if the
            // manager's constructor needs something not registered here. Each call creates a new
            // container, so the singleton lifestyle only holds within that one container.
            container.Register<SystemStatusTransitionManager>(Lifestyle.Singleton);
            container.Verify();
            return container.GetInstance<SystemStatusTransitionManager>();
        }
    }
}

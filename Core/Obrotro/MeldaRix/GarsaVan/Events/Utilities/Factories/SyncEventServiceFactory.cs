/*
 * Builds a SyncEventService through a SimpleInjector container in which the subscription register
 * is a singleton.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using SimpleInjector;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories
{
    public static class SyncEventServiceFactory
    {
        /// <summary>
        ///  Creates a new sync event service.
        /// </summary>
        /// <returns> Sync event service instance. </returns>
        public static Services.SyncEventService Create()
        {
            // Each call makes a new container, so the singleton scope holds only per call: two
            // Create calls give two services with separate registers.
            Container container = new Container();
            container.RegisterSingleton(typeof(ISyncSubscriptionRegister), typeof(Services.SyncSubscriptionRegister));
            container.Register<Services.SyncEventService>(Lifestyle.Singleton);
            // Verify builds every registration up front, so a constructor dependency of
            // SyncEventService that cannot be resolved fails here instead of at first use.
            container.Verify();
            return container.GetInstance<Services.SyncEventService>();
        }
    }
}

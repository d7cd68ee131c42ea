/*
 * Builds an InterprocessEventService with a SimpleInjector container whose one registration is the
 * given event service, which the container passes to the service's constructor.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;
using LitJson;
using SimpleInjector;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories
{
    public static class InterprocessEventServiceFactory
    {
        public static InterprocessEventService Create(ISyncEventService eventService)
        {
            var inversionOfControlContainer = new Container();
            inversionOfControlContainer.RegisterSingleton(typeof(ISyncEventService), eventService);

            // Verify checks the container's registrations before the service is resolved.
            inversionOfControlContainer.Verify();

            return inversionOfControlContainer.GetInstance<InterprocessEventService>();
        }
    }
}

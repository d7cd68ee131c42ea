/*
 * Gives derived view models the shared status transition manager and event service, wrappers that
 * pass plain actions and typed event actions through InvokerOnUiThread, and one call that
 * subscribes a list of handlers.
 */
using System;
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
using Utilities;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Abstractions
{
    /// <summary>
    /// Base of the view models that the tray program's WinForms UI thread hosts: the engine's
    /// events and the view model's actions are run on that thread.
    /// </summary>
    public abstract class WinFormsViewModelBase : ViewModelBase
    {
        protected readonly SystemStatusTransitionManager _systemStatusTransitionManager;
        protected readonly ISyncEventService _eventService;

        /// <summary>
        /// Both services are stored as given, with no null check, and reach subclasses through the
        /// protected fields.
        /// </summary>
        protected WinFormsViewModelBase(SystemStatusTransitionManager systemStatusTransitionManager, ISyncEventService eventService)
        {
            _systemStatusTransitionManager = systemStatusTransitionManager;
            _eventService = eventService;
        }

        protected Action WrapActionInCurrentContext(Action action)
        {
            return InvokerOnUiThread.WrapActionInCurrentContext(action);
        }

        /// <summary>
        /// The typed overload turns an action on one event type into an ISyncEventHandler, the form
        /// RegisterEventListeners takes.
        /// </summary>
        protected ISyncEventHandler WrapActionInCurrentContext<T>(Action<T> action) where T : ISyncEvent
        {
            return InvokerOnUiThread.WrapActionInCurrentContext(action);
        }

        protected void RegisterEventListeners(List<ISyncEventHandler> eventHandlers)
        {
            _eventService.Subscribe(eventHandlers);
        }
    }
}

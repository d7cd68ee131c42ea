/*
 * Wraps sync-event handlers and plain actions so that, each time they fire, the work is handed to
 * DispatcherHelper.CheckBeginInvokeOnUI instead of running directly; both overloads route through
 * RunMainThreadCandidate.
 */
using SyncCommon.Events.Utilities.Wpf;
using System;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Utilities
{
    public class InvokerOnUiThread
    {
        public static ISyncEventHandler WrapActionInCurrentContext<T>(Action<T> action) where T : ISyncEvent
        {
            // Nothing is dispatched at wrap time; each raised event captures its own param in a
            // fresh closure.
            return new SyncEventHandler<T>(param =>
            {
                RunMainThreadCandidate(() => action(param));
            });
        }

        public static Action WrapActionInCurrentContext(Action action)
        {
            return () =>
            {
                RunMainThreadCandidate(action);
            };
        }

        public static void RunMainThreadCandidate(Action action)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(action);
        }
    }
}

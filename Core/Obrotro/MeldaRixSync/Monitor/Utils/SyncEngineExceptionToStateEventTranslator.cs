namespace Obrotro.MeldaRixSync.Monitor.Utils
{
    using Obrotro.MeldaRix.ExternGarsaVan;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
    using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
    using JalvaRa.Diagnostics;
    using System;
    using System.Linq;

    /// <summary>
    /// Translates Sync Engine Exception to State Events.
    /// </summary>
    public class SyncEngineExceptionToStateEventTranslator
    {
        private readonly ISyncEventPublisher _eventPublisher;

        /// <summary>
        /// Initializes new instance of the <see cref="SyncEngineExceptionToStateEventTranslator"/> class.
        /// </summary>
        /// <param name="eventPublisher">The Sync Event Publisher</param>
        public SyncEngineExceptionToStateEventTranslator(ISyncEventPublisher eventPublisher)
        {
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Translates Sync Engine errors to State Event.
        /// </summary>
        /// <param name="syncEngineException">The Sync Engine Exception.</param>
        /// <returns>True if Sync Engine Exception was translated else False is returned.</returns>
        public bool TranslateSyncEngineExceptionToStateOperation(SyncEngineException syncEngineException)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool isTranslated = false;

            uint error = syncEngineException.Error;
            // The exception is logged before the switch, so every engine error is recorded whether
            // or not it maps to a state.
            trace.Except(syncEngineException);
            try
            {
                // Only these two error codes become interface states. Any other code publishes
                // nothing and returns false, so the caller must handle it.
                switch (error)
                {
                    case 0xA0000026: // Unable to connect
                        {
                            this._eventPublisher.Publish(new SyncJobsUnavailableEvent());
                            isTranslated = true;
                        }

                        break;
                    case 0xA000000F: // Authentication Error
                        {
                            this._eventPublisher.Publish(new MeldaRixUserAuthenticationFailureEvent());
                            isTranslated = true;
                        }

                        break;
                    default:
                        break;
                }
            }
            finally
            {
                trace.Exit();
            }

            return isTranslated;
        }
    }
}

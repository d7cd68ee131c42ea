/*
 * Wraps an NpsSurveyProvider that is built lazily from a client obtained through the client
 * provider, forwards completion and opt-out calls to it, and turns its SurveyAvailable and
 * ClearCurrentSurvey events into NpsSurveyAvailableEvent and NpsSurveyNotAvailableEvent
 * publications. The constructor subscribes to token and client-update events before the first
 * Initialize call. A failed refresh or a cleared token tears the provider down. A set token
 * rebuilds the provider if needed and puts the new auth id on the client. A client update tears
 * down and rebuilds. _lock guards the building and teardown of the shared provider, client and
 * current-survey fields.
 */
using System;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.Sync.Service.Authentication;
using MeldaRix.Client.Survey;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using JalvaRa.API;
using SyncCommon.Events.Models.State.Authentication;
using SyncCommon.Settings;
using MeldaRix.Api.Client.Logging;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Wrapper for the platform-specific NpsSurveyProvider.
    /// Also subscribes to events and sets the survey provider or source as needed.
    /// </summary>
    internal class SurveyProviderWrapper : ISurveyProvider
    {
        /// <summary>
        /// Held by Initialize and CleanupProvider so that building and disposing the provider
        /// cannot interleave.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IMeldaRixClientProvider _sfClientProvider;
        private readonly ISyncEventService _eventService;

        /// <summary>
        /// Null until Initialize finds a client, and reset to null by CleanupProvider.
        /// </summary>
        private NpsSurveyProvider _surveyProvider = null;
        private IInternalMeldaRixClient _meldaRixClient = null;
        /// <summary>
        /// The survey last reported by SurveyAvailable, passed back on completion; cleared by
        /// ClearCurrentSurvey or cleanup.
        /// </summary>
        private ToolSurvey _currentToolSurvey = null;
        
        public SurveyProviderWrapper(IMeldaRixClientProvider sfClientProvider, ISyncEventService eventService)
        {
            _sfClientProvider = sfClientProvider;
            _eventService = eventService;

            // All three token events go to one handler, which branches on the event type.
            _eventService.Subscribe(new SyncEventHandler<MeldaRixRefreshTokenFailedEvent>(AuthenticationTokenStateChange));
            _eventService.Subscribe(new SyncEventHandler<MeldaRixTokenClearedEvent>(AuthenticationTokenStateChange));
            _eventService.Subscribe(new SyncEventHandler<MeldaRixTokenIsSetEvent>(AuthenticationTokenStateChange));
            _eventService.Subscribe(new SyncEventHandler<MeldarixClientUpdatedEvent>(HandleMeldaRixClientUpdated));

            // If no client is available yet, nothing is created here; the provider is built later
            // on a token-set or client-updated event.
            Initialize();
        }

        public void SetSurveyCompleted()
        {
            // Read once so the null check and the call use the same survey even if a handler
            // clears the field in between.
            var toolSurvey = _currentToolSurvey;
            if (_surveyProvider != null && toolSurvey != null)
            {
                _surveyProvider.SetSurveyCompleted(toolSurvey);
                PublishSurveyNotAvailableEvent();
            }
        }

        public void SetSurveyOptedOut()
        {
            // Opting out needs only the provider, not a current survey.
            if (_surveyProvider != null)
            {
                _surveyProvider.SetOptOut(true);
                PublishSurveyNotAvailableEvent();
            }
        }

        private void Initialize()
        {
            lock (_lock)
            {
                // An existing client is kept; TryGet may leave the field null, which skips
                // provider creation below.
                if (_meldaRixClient == null)
                {
                    _sfClientProvider.TryGet(out _meldaRixClient);
                }

                // Both checks together keep repeated calls from creating a second provider.
                if (_meldaRixClient != null && _surveyProvider == null)
                {
                    var tool = new global::MeldaRix.Client.Survey.Tool()
                    {
                        AppCode = Globals.AppCode,
                        Name = JalvaRa.API.Tool.GetToolId(),
                        Version = JalvaRa.API.Tool.GetVersionString(),
                        OperatingSystem = Environment.OSVersion.ToString()
                    };

                    _surveyProvider = new NpsSurveyProvider(_meldaRixClient, tool, GetSurveySettingsProvider(), new ClientApiLogger(null)) {SurveyPollInterval = AppSettings.Options.SurveyPollInterval};

                    _surveyProvider.SurveyAvailable += (s, e) =>
                    {
                        // Stored so SetSurveyCompleted can hand the same survey back to the
                        // provider.
                        _currentToolSurvey = e.Survey;
                        PublishSurveyAvailableEvent(e.Survey.SurveyURL);
                    };

                    _surveyProvider.ClearCurrentSurvey += (s, e) =>
                    {
                        _currentToolSurvey = null;
                        PublishSurveyNotAvailableEvent();
                    };

                    // Handlers are attached before Start so that events raised once polling begins
                    // reach them.
                    _surveyProvider.Start();
                }
            }
        }

        private ISurveySettingsProvider GetSurveySettingsProvider()
        {
            // Only on Mono is a settings provider supplied, backed by Settings.Survey; elsewhere
            // null is passed.
            if (!SFSUtils.IsMono)
                return null;

            return new MacSurveySettingsProvider();
        }

        private void PublishSurveyAvailableEvent(string surveyUrl)
        {
            _eventService.Publish(new NpsSurveyAvailableEvent(surveyUrl));
        }

        private void PublishSurveyNotAvailableEvent()
        {
            _eventService.Publish(new NpsSurveyNotAvailableEvent());
        }

        public void Dispose()
        {
            CleanupProvider();
        }

        /// <summary>
        /// Recreate NPS provider when the meldarix client changes.
        /// </summary>
        private void HandleMeldaRixClientUpdated(ISyncEvent syncEvent)
        {
            // Cleanup first nulls the provider and client, so Initialize fetches the new client
            // instead of keeping the old one.
            CleanupProvider();
            Initialize();
        }

        /// <summary>
        /// Dispose NPS provider on auth state changes because it needs to create a ton of cookies.
        /// </summary>
        private void AuthenticationTokenStateChange(ISyncEvent syncEvent)
        {
            if (syncEvent is MeldaRixRefreshTokenFailedEvent || syncEvent is MeldaRixTokenClearedEvent)
            {
                CleanupProvider();
            }
            else if (syncEvent is MeldaRixTokenIsSetEvent)
            {
                // A set token applies the new auth id without tearing the provider down.
                SetNewAuthId(((MeldaRixTokenIsSetEvent)syncEvent).AuthId);
            }
        }

        private void SetNewAuthId(string authId)
        {
            // After a cleanup, the provider and client are rebuilt before the auth id is applied.
            if (_surveyProvider == null)
                Initialize();

            if (_meldaRixClient != null)
            {
                // Old credentials and cookies are cleared first so the client is left holding only
                // the new auth id.
                _meldaRixClient.ClearCredentialsAndCookies();
                _meldaRixClient.AddAuthenticationId(_meldaRixClient.BaseUri, authId, "", "SFAPI_AuthId");
            }
        }

        private void CleanupProvider()
        {
            lock (_lock)
            {
                _surveyProvider?.Dispose();
                _surveyProvider = null;
                // Clearing the client makes the next Initialize fetch a fresh one from the
                // provider.
                _meldaRixClient = null;
                _currentToolSurvey = null;
            }
        }

        private class MacSurveySettingsProvider : ISurveySettingsProvider
        {
            public bool NpsOptOut { get; set; } = false;
            public DateTime NpsLastTaken { get; set; } = DateTime.MinValue;

            public void Load()
            {
                // A missing stored value keeps the current one, initially DateTime.MinValue and
                // false.
                NpsLastTaken = Settings.Survey.LastTaken ?? NpsLastTaken;
                NpsOptOut = Settings.Survey.OptOut ?? NpsOptOut;
            }

            public void Save()
            {
                Settings.Survey.LastTaken = NpsLastTaken;
                Settings.Survey.OptOut = NpsOptOut;
            }
        }
    }
}

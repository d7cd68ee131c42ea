using System;
using System.Reflection;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using System.Threading.Tasks;
using Obrotro.MeldaRix.Sync.Authentication;
using Newtonsoft.Json;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using JalvaRa.API;
using SyncCommon.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using JalvaRa.Utils;

namespace Obrotro.Sync.Service.Authentication
{
  /// <summary>
  /// Holds the current sign-in token, renews it on a timer ahead of expiry, and publishes token
  /// state events. All token changes run under _entryPointLock.
  /// </summary>
  public class SyncAuthenticationService : ISyncAuthenticationService
  {
    /// <summary>
    /// Renewal window. A token expiring at 12:00 is renewed from 11:50, and any token with under 10
    /// minutes left is renewed at once.
    /// </summary>
    private static readonly TimeSpan ProactiveRefreshMinutes = TimeSpan.FromMinutes(10);

    private readonly AwaitableValue<ServiceToken> _awaitableToken = new AwaitableValue<ServiceToken>();
    private readonly TimeSpan _skipRefreshPeriod = TimeSpan.FromMinutes(1);
    private readonly System.Timers.Timer _refreshTimer = new System.Timers.Timer();
    private readonly object _entryPointLock = new object();

    /// <summary>
    /// Static, so every instance shares one "just set" timestamp.
    /// </summary>
    private static DateTimeOffset? _tokenSetTime;

    /// <summary>
    /// True for one minute after a token was stored. Events arriving in that minute report the
    /// token valid instead of processing it again.
    /// </summary>
    private bool _tokenJustSet
    {
      get
      {
        return _tokenSetTime.HasValue && (DateTimeOffset.Now - _tokenSetTime) < _skipRefreshPeriod;
      }
    }

    private IRefreshTokenHelper _refreshTokenHelper;
    private readonly ISyncSettingsWrapper _syncSettingsWrapper;
    private IOAuthService _oAuthService;
    private readonly ISyncEventService _syncEventService;
    private readonly IMeldaRixClientUpdater _meldaRixClientUpdater;

    protected bool IsApiFailing { get; set; }
    protected bool IsMeldarixClientUpdateNeeded { get; set; }

    /// <summary>
    /// Subscribes to events and runs ProcessToken before returning, so a stored token is loaded or
    /// renewed during construction. Handlers can fire as soon as they are subscribed.
    /// </summary>
    internal SyncAuthenticationService(
      IOAuthService oAuthService,
      IRefreshTokenHelper refreshTokenHelper,
      ISyncSettingsWrapper syncSettingsWrapper,
      ISyncEventService syncEventService,
      IMeldaRixClientUpdater meldaRixClientUpdater)
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      _oAuthService = oAuthService;
      _refreshTokenHelper = refreshTokenHelper;
      _syncEventService = syncEventService;
      _syncSettingsWrapper = syncSettingsWrapper;
      _meldaRixClientUpdater = meldaRixClientUpdater;

      // Setup the refresh timer
      _refreshTimer.Elapsed += (sender, e) =>
        // Process token asynchronously
        ProcessToken();

      _syncEventService.Subscribe(new SyncEventHandler<MeldaRixAuthIdExpiredEvent>(HandleTokenExpiredEvent));
      _syncEventService.Subscribe(new SyncEventHandler<NetworkUnavailableEvent>(HandleNetworkUnavailableEvent));
      _syncEventService.Subscribe(new SyncEventHandler<NetworkAvailableEvent>(HandleNetworkAvailableEvent));
      _syncEventService.Subscribe(new SyncEventHandler<MeldarixClientUpdateNeededEvent>(HandleMeldarixClientUpdateNeeded));

      // Retrieve and process token
      ProcessToken();

      trace.Exit();
    }

    public static SyncAuthenticationService Create(
        ISyncEventService syncEventService,
        IMeldaRixClientUpdater meldaRixClientUpdater)
    {
      // With a null application control plane, the provider falls back to whatever it has
      // preconfigured.
      var sfClient = AuthSettingsProvider.CreateAuthSettingsProvider(null, null, null, null).GetGlobalMeldaRixClient();
      var syncSettingsWrapper = new SyncSettingsWrapper();
      var oauthService = new OAuthService(
          sfClient,
          syncSettingsWrapper.GetSyncClientId(),
          syncSettingsWrapper.GetSyncClientSecret());
      var refreshService = new RefreshTokenHelper();

      return new SyncAuthenticationService(
          oauthService, refreshService, syncSettingsWrapper, syncEventService, meldaRixClientUpdater);
    }

    /// <summary>
    /// Marks the API as failing, which forces NeedToRefresh to return true even for a token that
    /// has not expired.
    /// </summary>
    private void HandleTokenExpiredEvent(ISyncStateChangeEvent syncStateChangeEvent)
    {
      if (syncStateChangeEvent is MeldaRixAuthIdExpiredEvent)
      {
        IsApiFailing = true;
        ProcessToken();
      }
    }

    private void HandleNetworkUnavailableEvent(ISyncStateChangeEvent syncStateChangeEvent)
    {
      // Stops the timer while the network is down. ProcessToken runs again when the
      // NetworkAvailableEvent arrives.
      lock (_entryPointLock)
      {
        _refreshTimer.Stop();
      }
    }

    private void HandleNetworkAvailableEvent(ISyncStateChangeEvent syncStateChangeEvent)
    {
      ProcessToken();
    }

    private void HandleMeldarixClientUpdateNeeded(ISyncEvent syncEvent)
    {
      IsMeldarixClientUpdateNeeded = true;

      ProcessToken();
    }

    /// <summary>
    /// Determine what to do with this token. It might need to be refreshed or it may be still valid.
    /// If it's still valid - do nothing. If it needs to be refreshed - refresh it. If there is no token
    /// available - load a token from settings and refresh it.
    /// </summary>
    protected void ProcessToken()
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      // Prevent multiple threads from simultaneously updating the token
      lock (_entryPointLock)
      {
        try
        {
          // If nothing is in memory, the token is read from settings. A failed load throws and
          // ends up in the catch below.
          var token = _awaitableToken.ImmediateValue;
          var gotTokenFromMemory = token != null;

          if (ShouldSkipProcessing(token))
          {
            trace.Log($"Token was set just now, at {_tokenSetTime}, no need to process it again. ");
            ReportTokenIsValid(token);
            return;
          }

          // Load the token from settings
          if (!gotTokenFromMemory)
          {
            token = LoadOAuthTokenFromSettings();
          }

          // A token from settings that needs no renewal falls through to SetOAuthTokenAsync, which
          // fetches its AuthId. A token from memory returns early.
          if (NeedToRefresh(token))
          {
            token = RefreshToken(token);
          }
          else if (gotTokenFromMemory)
          {
            // If we don't need to refresh the token - we need to check,
            // if meldarix client is valid
            if (IsMeldarixClientUpdateNeeded)
            {
              // If we don't need to refresh the token, but there are 
              // changes in AuthId, Api/App controlplane or subdomain
              _meldaRixClientUpdater.UpdateMeldaRixClient(token.AuthId, token.OaToken.Subdomain, token.OaToken.ApiControlPlane);

              _syncEventService.Publish<MeldarixClientUpdatedEvent>(new MeldarixClientUpdatedEvent());
            }
            else
            {
              trace.Log($"No need to refresh a token, it's still valid. ");
              ReportTokenIsValid(token);
            }

            return;
          }

          // Blocks under the lock until the token is stored, so a second caller waits and then
          // sees the new token.
          SetOAuthTokenAsync(token).Wait();
        }
        catch (Exception e)
        {
          // Inform the status manager that the authentication service failed to refresh the token
          _syncEventService.Publish<MeldaRixRefreshTokenFailedEvent>(new MeldaRixRefreshTokenFailedEvent());
          trace.Except(e);
        }
        finally
        {
          // These flags are cleared even on failure, so a failed attempt is not retried on the
          // next trigger.
          IsApiFailing = false;
          IsMeldarixClientUpdateNeeded = false;
          trace.Exit();
        }
      }
    }

    private bool ShouldSkipProcessing(ServiceToken serviceToken)
    {
      // A null token is never skipped, because it still has to be loaded from settings.
      return serviceToken != null && _tokenJustSet;
    }

    private void ReportTokenIsValid(ServiceToken serviceToken)
    {
      StartRefreshTimer(serviceToken.ExpiresAtUtc);
      _syncEventService.Publish<MeldaRixTokenIsValidEvent>(new MeldaRixTokenIsValidEvent());
    }

    private bool NeedToRefresh(ServiceToken serviceToken)
    {
      return IsApiFailing || IsProactiveRefresh(serviceToken) || IsTokenExpired(serviceToken);
    }

    private bool IsProactiveRefresh(ServiceToken serviceToken)
    {
      var now = DateTimeOffset.UtcNow;
      // Covers only tokens that have not yet expired. Expired tokens are handled by
      // IsTokenExpired.
      return serviceToken != null && serviceToken.ExpiresAtUtc > now && serviceToken.ExpiresAtUtc - now < ProactiveRefreshMinutes;
    }

    private bool IsTokenExpired(ServiceToken serviceToken)
    {
      return serviceToken != null && serviceToken.ExpiresAtUtc < DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Refresh a token. If token is null return null.
    /// </summary>
    /// <returns> Refreshed token or null if token is null. </returns>
    private ServiceToken RefreshToken(ServiceToken serviceToken)
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      ServiceToken refreshedToken;

      try
      {
        if (serviceToken == null)
        {
          return null;
        }

        // Task.Run moves the async call off the calling thread before blocking on Result, which
        // avoids deadlocking on a captured context.
        refreshedToken = 
          Task.Run(async () => await _refreshTokenHelper.RefreshToken(_oAuthService, serviceToken)).Result;
      }
      catch (Exception e)
      {
        trace.Except(e);
        // Every failure, including a null result, becomes the same generic exception. ProcessToken
        // turns it into MeldaRixRefreshTokenFailedEvent.
        throw new Exception("Failed to refresh the token");
      }
      finally
      {
        trace.Exit();
      }

      if (refreshedToken == null)
      {
        throw new Exception("Failed to refresh the token");
      }
      return refreshedToken;
    }

    private void StartRefreshTimer(DateTimeOffset expiresAtUtc)
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      trace.Log(
          $"Token expires at {expiresAtUtc}");

      // By default, the timer is disabled and will wait indefinitely until it's configured
      _refreshTimer.Stop();

      // The timer won't tick prior to this time
      var refreshTime = expiresAtUtc - ProactiveRefreshMinutes;

      var now = DateTimeOffset.UtcNow;
      // If the token is already inside the renewal window, the timer stays stopped. Renewal then
      // depends on a later event.
      if (refreshTime <= now)
      {
        trace.Error($"RefreshAt '{refreshTime}' is less than Now '{now}', skipping");
        return;
      }

      // Configure the timer
      double intervalMs = (refreshTime - now).TotalMilliseconds;

      trace.Log(
          $"Refresh a token at {refreshTime}, in {Math.Round(intervalMs / 1000)} seconds");

      // Interval is in milliseconds. The timer's default AutoReset means it keeps firing until it
      // is stopped or reconfigured.
      _refreshTimer.Interval = intervalMs;

      //Enable the timer
      _refreshTimer.Start();
      trace.Exit();
    }

    #region ISyncAuthenticationService Implementation

    /// <summary> Get current AuthID (if token exists) </summary>
    /// <returns>True if AuthID exists, false otherwise</returns>
    public bool TryGetAuthId(out string authId)
    {
      // Returns false both when no token exists and when the token has an empty AuthId.
      authId = _awaitableToken.ImmediateValue?.AuthId;
      return !string.IsNullOrEmpty(authId);
    }

    /// <summary> Get current AuthID </summary>
    /// <returns>AuthID current</returns>
    public async Task<string> GetAuthId()
    {
      // Waits until a token is set, with no timeout, so it can block for as long as the user stays
      // signed out.
      return (await _awaitableToken.Value).AuthId;
    }

    public bool TryGetServiceTokenConfig(out ServiceTokenConfig config)
    {
      var serviceToken = _awaitableToken.ImmediateValue;
      if (serviceToken == null)
      {
        config = null;
        return false;
      }

      config = new ServiceTokenConfig(serviceToken.OaToken);
      return true;
    }

    public async Task<ServiceTokenConfig> GetServiceTokenConfig()
    {
      return new ServiceTokenConfig((await _awaitableToken.Value).OaToken);
    }

    /// <summary> Get current OAuthToken (if token exists) </summary>
    /// <returns>OAuthToken</returns>
    public async Task<string> GetOAuthToken()
    {
      // Returns the token's serialized form, the same string that is written to settings.
      return (await _awaitableToken.Value).ToString();
    }

    /// <summary> Set OAuthToken and restart refresh timer </summary>
    public void SetOAuthToken(OAuthToken token)
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      if (token == null)
      {
        throw new ArgumentNullException(nameof(token));
      }

      lock (_entryPointLock)
      {
        try
        {
          // Switches to the token's control plane before anything else, so later refreshes go to
          // the right endpoint.
          UpdateOAuthService(token);

          SetOAuthTokenAsync(new ServiceToken(token)).Wait();
        }
        catch (Exception exception)
        {
          _syncEventService.Publish<MeldaRixTokenClearedEvent>(new MeldaRixTokenClearedEvent());

          // Unwraps the exception from Wait() so callers see the real cause rather than an
          // AggregateException.
          if (exception is AggregateException && exception.InnerException != null)
          {
            throw exception.InnerException;
          }
          else if (exception is AggregateException)
          {
            throw new Exception(exception.Message);
          }

          throw;
        }
        finally
        {
          trace.Exit();
        }
      }
    }

    /// <summary> Set OAuthToken using authorization code and restart refresh timer </summary>
    public void SetOAuthToken(OAuthAuthorizationCode code)
    {
      if (code == null)
      {
        throw new ArgumentNullException(nameof(code));
      }

      // Blocking network call, made outside the lock.
      var token = _oAuthService.GetAuthorizationCodeForTokenQuery(code).Execute();
      SetOAuthToken(token);
    }

    /// <summary> Set OAuthToken using SAML token and restart refresh timer </summary>
    public void SetOAuthToken(SamlAuthenticationResponse saml)
    {
      if (saml == null)
      {
        throw new ArgumentNullException(nameof(saml));
      }

      // Exchanges the SAML assertion for a token using its subdomain and application control
      // plane.
      var token = _oAuthService.GetExchangeSamlAssertionForOAuthTokenQuery(
          saml.SamlToken, saml.Subdomain, saml.AppControlPlane, "")
        .Execute();
      SetOAuthToken(token);
    }

    /// <summary> Cleares OAuthToken at memory and settings </summary>
    public void ClearOAuthToken()
    {
      // Prevent multiple threads from simultaneously updating the token
      lock (_entryPointLock)
      {
        ResetToken();
        _syncSettingsWrapper.SetConfiguredToken(null);

        _syncEventService.Publish<MeldaRixTokenClearedEvent>(new MeldaRixTokenClearedEvent());
      }
    }

    private void ResetToken()
    {
      // Unset makes later awaits of Value block until a new token is set.
      _awaitableToken.Unset();
      _tokenSetTime = null;
      _refreshTimer.Stop();
      _meldaRixClientUpdater.Clear();
    }

    #endregion

    /// <summary> Set OAuthToken and restart refresh timer </summary>
    private async Task SetOAuthTokenAsync(ServiceToken serviceToken)
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      if (serviceToken == null)
      {
        throw new ArgumentException(nameof(serviceToken));
      }

      try
      {
        // Clears the old token first, so readers wait for the new one instead of seeing a stale
        // token while the AuthId is fetched.
        _awaitableToken.Unset();
        _tokenSetTime = null;

        // Set auth ID
        var authIdHelper = CreateAuthIdHelper(serviceToken.OaToken);
        serviceToken.AuthId = await authIdHelper.GetAuthId();
        if (string.IsNullOrEmpty(serviceToken.AuthId))
        {
          throw new Exception("Unable to retrieve the Auth ID for the token");
        }

        // Update OAuth token
        _syncSettingsWrapper.SetConfiguredToken(serviceToken.ToString());

        _meldaRixClientUpdater.UpdateMeldaRixClient(serviceToken.AuthId, serviceToken.OaToken.Subdomain, serviceToken.OaToken.ApiControlPlane);

        // Inform all that awaiting for a token that it's about to be set
        _awaitableToken.Set(serviceToken);
        _tokenSetTime = DateTimeOffset.Now;

        // Setup the token refresh timer
        StartRefreshTimer(serviceToken.ExpiresAtUtc);

        _syncEventService.Publish<MeldaRixTokenIsSetEvent>(new MeldaRixTokenIsSetEvent()
        {
          AuthId = _awaitableToken.ImmediateValue?.AuthId
        });
      }
      catch (Exception e)
      {
        ResetToken();
        trace.Error(e.Message);
        throw;
      }
      finally
      {
        trace.Exit();
      }
    }

    /// <summary> Loads OAuthToken from settings and updates the OAuthService with new token </summary>
    private ServiceToken LoadOAuthTokenFromSettings()
    {
      var trace = JalvaRa.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
      var serialized = _syncSettingsWrapper.GetConfiguredToken();
      ServiceToken serviceToken = null;

      var haveToken = !string.IsNullOrEmpty(serialized);

      if (haveToken)
      {
        try
        {
          // Create token
          serviceToken = new ServiceToken(serialized);
          UpdateOAuthService(serviceToken.OaToken);

          trace.Log("OAuthToken has been loaded");
        }
        catch (Exception e)
        {
          trace.Error($"Loading of OAuthToken failed: {e.Message}");
        }
      }
      else
      {
        trace.Error("Unable to get token information from settings");
      }

      trace.Exit();

      // Every failure path ends here as one exception. The specific cause is only in the trace.
      if (serviceToken == null)
      {
        throw new Exception("Failed to load a token from settings");
      }

      return serviceToken;
    }

    internal void UpdateOAuthService(OAuthToken oAuthToken)
    {
      // Compares without regard to case. A token on the preconfigured plane gets an OAuth service
      // for the preconfigured plane.
      var confAppCP = CreateAuthSettingsProvider(string.Empty).GetPreconfiguredAppControlPlane();
      // Use the token's control plane when it differs from the preconfigured one
      var appCP = string.Equals(oAuthToken.ApplicationControlPlane, confAppCP, StringComparison.OrdinalIgnoreCase)
        ? string.Empty
        : oAuthToken.ApplicationControlPlane;
      var sfClient = CreateAuthSettingsProvider(appCP).GetGlobalMeldaRixClient();
      _oAuthService = new OAuthService(
        sfClient,
        _syncSettingsWrapper.GetSyncClientId(),
        _syncSettingsWrapper.GetSyncClientSecret());
    }

    /// <summary>
    /// Virtual so that tests can supply their own helper.
    /// </summary>
    internal virtual IAuthIdHelper CreateAuthIdHelper(OAuthToken oAuthToken)
    {
      return new AuthIdHelper(oAuthToken);
    }

    internal virtual IAuthSettingsProvider CreateAuthSettingsProvider(string appControlPlane)
    {
      return AuthSettingsProvider.CreateAuthSettingsProvider(null, null, appControlPlane, null);
    }
  }
}

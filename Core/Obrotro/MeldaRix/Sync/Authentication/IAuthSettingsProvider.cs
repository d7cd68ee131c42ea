namespace Obrotro.MeldaRix.Sync.Authentication
{
    using System;
    using System.Net;

    using global::MeldaRix.Api.Client;

    /// <summary>
    /// The host application implements this; sign-in code reads every preset and last-used value
    /// through it.
    /// </summary>
    public interface IAuthSettingsProvider
    {
        // Let the host application fill in our
        // settings
        // Returns null if undefined/unspecified
        string GetPreconfiguredSubdomain();

        string GetPreconfiguredAppControlPlane();

        string GetPreconfiguredApiControlPlane();

        string GetPreconfiguredSamlProvider();

        /// <summary>
        /// Remembered from the previous sign-in, and kept apart from the preconfigured values
        /// above.
        /// </summary>
        string GetLastAuthenticatedUsername();

        string GetLastAuthenticatedSubdomain();

        string GetLastAuthenticatedAppControlPlane();

        string GetLastAuthenticatedApiControlPlane();

        /// <summary>
        /// Nullable so the host can leave this unset; null is a third state, distinct from false.
        /// </summary>
        bool? RedirectToIdp();

        bool? AlwaysAttemptSamlIntegrated();

        string GetCustomSecret();

        IMeldaRixClient GetGlobalMeldaRixClient();

        // used during debugging to replace the http web request factory.
        // To enable, set GetWebRequestFactory to return a non-null function.
        Func<string, HttpWebRequest> GetWebRequestFactory();

        // exceptions that will hit the UI layer may be logged first for trouble-shooting purposes.
        void LogException(Exception exception);

        string OAuthClientId { get; }

        string OAuthClientSecret { get; }
    }
}

/*
 * Produces a new client Configuration for each caller. It starts from the library defaults and
 * stamps the tool identity, user agent, current UI culture, proxy settings, log levels and HTTP
 * timeout; AuthIdHelper and the global client in AuthSettingsProvider both use it.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using JalvaRa.API;
using JalvaRa.Network;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Sync.Service.Authentication
{
    internal static class DefaultMeldaRixClientConfigBuilder
    {
        private const int HTTP_TIMEOUT_IN_SDK = 150000;
        private const string CONNECTOR_SF = "sf";
        private const string CONNECTOR_RZ = "ProxyService";

        public static Configuration GetMeldaRixClientConfiguration()
        {
            var config = Configuration.Default();

            config.ToolName = Tool.GetToolId();
            config.ToolVersion = Tool.GetVersionString();
            config.UserAgent = Tool.GetUserAgentString();
            config.SupportedCultures = new[] { CultureInfo.CurrentUICulture };
            var capabilities = new ClientCapability[1];
            // Both connector keys share the same capabilities array instance.
            config.ClientCapabilities = new Dictionary<string, IEnumerable<ClientCapability>>
            {
                {CONNECTOR_SF, capabilities},
                {CONNECTOR_RZ, capabilities}
            };
            // The flags are OR-ed together, so all four listed levels are enabled at once.
            config.Logger.LogLevel = LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Error;
            config.ProxyConfiguration = new ProxyConfiguration().GetProxy();
            config.HttpTimeout = HTTP_TIMEOUT_IN_SDK;
            return config;
        }
    }
}

/*
 * Supplies the SignalR hub name, client method-name strings and an API version key-value pair for
 * subscribing, plus a struct of delegates that a subscriber fills in to receive events,
 * missed-event notices, failures, resets, enable/disable signals, configuration changes and
 * connection-state updates.
 */
using System;
using System.Net;
using Microsoft.AspNet.SignalR.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Ens.Client
{
    internal static class EnsSubscribeApiSpec
    {
        public const string Version = "1";
        public const string VersionHeaderKey = "v";

        // constants for SignalR Hub
        public const string SubscriptionHub = @"subscribeHub";
        /// <summary>
        /// Each verb must match the name of a method the hub calls on the client, or that message
        /// never reaches a handler.
        /// </summary>
        public const string EventVerb = @"onEvent";
        public const string ResetVerb = @"reset";
        public const string DisableVerb = @"disable";
        public const string EnableVerb = @"enable";
        public const string SubscriberConfigurationChangeVerb = @"subscriberConfigurationChange";
    }

    /// <summary>
    /// Because this is a struct, copies share the same delegate references, and any field left
    /// unset stays null.
    /// </summary>
    public struct SubscriberCallbacks
    {
        public Action<EnsSubscriptionEvent> EventNotificationCallback;
        public Action<EnsSubscriptionEvent, long> MissedEventCallback;
        public Action<string, EnsSubscriptionToken, HttpStatusCode?> SubscriptionFailedCallback;
        public Action<EnsSubscriptionToken, long> ReconnectMissedEventCallback;
        public Action SubscriptionResetCallback;
        public Action DisableCallback;
        public Action<EnsSubscriberConfiguration> SubscriberConfigurationChangeCallback;
        public Action<ConnectionState> ConnectionStateChangedCallback;
        public Action AuthenticationFailedCallback;
    }
}

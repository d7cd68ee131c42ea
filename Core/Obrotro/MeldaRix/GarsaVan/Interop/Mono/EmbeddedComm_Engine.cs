/*
 * Exposes a static facade through which a Mono host drives the sync engine. Start builds a
 * SyncEngine and its dependencies into a static field, Stop signals a named global event, and
 * JSONHandler forwards JSON requests to the engine's service. EmbeddedComm_DB reads the engine's
 * dashboard data model to answer queries about recent, checked-out and failed files, item counts,
 * remaining time and last sync time, replacing a missing model with empty lists or zero.
 * JSONHandler and the dashboard queries both dereference the static SyncEngine, so Start must run
 * before them.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.Sync.Service.Authentication;
using JalvaRa.Utils;
using JalvaRa.Diagnostics;
using SyncCommon.SyncEngine.ENS;
using SyncCommon.Network;

namespace Obrotro.MeldaRix.GarsaVan.Interop.Mono
{
    public class EmbeddedComm_Engine
    {
        /// <summary>
        /// Set by Start and read by JSONHandler and EmbeddedComm_DB; it stays null until Start
        /// runs.
        /// </summary>
        public static SyncEngine SyncEngine;

        /// <summary>
        /// Callback from mono to notify Engine is ready to take request from ipc
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static void MonoNotifyEngineReady();

        /// <summary>
        /// Callback from mono to notify Engine is stopped
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static void MonoNotifyEngineStopped();

        /// <summary>
        /// Callback from mono to notify Engine has some unhandled exception
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static void MonoNotifyEngineException();

        /// <summary>
        /// Handles notification received from mono
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static void MonoNotificationHandler(byte[] buffer);

        /// <summary>
        /// Request Engine to start up
        /// </summary>
        public static bool Start()
        {
            var syncEventServiceLogger = SyncEventServiceFactory.Create();

            // One ApiCallHeaders instance is shared by the client provider and, through
            // EnsReporter, by the self-induced event detector, so both use the same headers
            // object.
            var apiCallHeaders = new ApiCallHeaders();
            MeldaRixClientProvider sfProvider = new MeldaRixClientProvider(apiCallHeaders);
            var syncAuthenticationService = SyncAuthenticationService.Create(syncEventServiceLogger, sfProvider);
            var selfInducedEventDetector = new SelfInducedEventDetector(apiCallHeaders.EnsReporter());
            // The same logger is handed to the authentication service, the availability monitor's
            // test URL and the engine itself.
            SyncEngine = new SyncEngine(new AvailabilityMonitor(new ApiTestUrl(syncEventServiceLogger)), syncAuthenticationService, sfProvider, syncEventServiceLogger, selfInducedEventDetector);
            // Returns whatever SyncEngine.Start reports; the field is assigned before starting, so
            // it is set even when Start returns false.
            return SyncEngine.Start();
        }

        /// <summary>
        /// Notify ready to start
        /// </summary>
        public static void NotifyEngineReady()
        {
        }

        /// <summary>
        /// Notify engine exits
        /// </summary>
        public static void NotifyEngineStopped()
        {
        }

        /// <summary>
        /// Notify engine run into unhandled exception
        /// </summary>
        public static void NotifyUnhandledException()
        {
        }

        /// <summary>
        /// Request Engine to shut down
        /// </summary>
        public static bool Stop()
        {
            // Shutdown is requested by signalling a named global event rather than by calling the
            // SyncEngine instance, so the static field is left as it is.
            using (SecureEventWaitHandle handle = SecureEventWaitHandle.Open("Global\\SyncEngineCloseRequest2", null /* no tracing */))
            {
                // When the handle is not available, no request is signalled and false is returned.
                if (!handle.IsAvailable)
                {
                    return false;
                }

                handle.Set();
            }
            return true;
        }

        /// <summary>
        /// JSON Request Handler from Extension
        /// </summary>
        public static string JSONHandler(string json)
        {
            return SFSUtils.execProtocolHandler(SyncEngine.SyncEngineService, json);
        }

        public static void MonoMain() { }
    }

    class EmbeddedComm_DB
    {
        public static String RecentlySyncedFiles(int limit)
        {
            var dataModel = GetDashboardDataModel();
            // With no data model, an empty list is serialized in place of the engine's list.
            return ResponseSerializer.FromRecentlySyncedFiles(dataModel?.RecentFiles.Get(limit) ?? new System.Collections.Generic.List<JalvaRa.SyncEngine.Dashboard.SyncedFile>(0));
        }

        public static String RecentlyCheckedOutFiles(int limit)
        {
            var dataModel = GetDashboardDataModel();
            return ResponseSerializer.FromCheckedOutFiles(dataModel?.CICO.GetMyCheckedOutFiles(limit) ?? new System.Collections.Generic.List<JalvaRa.SyncEngine.Dashboard.CheckedOutFile>(0));
        }

        public static String RecentlyFailedFiles(int limit)
        {
            var dataModel = GetDashboardDataModel();
            return ResponseSerializer.FromRecentlyFailedFiles(dataModel?.ErrorFiles.Get(limit) ?? new System.Collections.Generic.List<JalvaRa.SyncEngine.Dashboard.ErroredFile>(0));
        }

        private static JalvaRa.SyncEngine.Dashboard.DataModel GetDashboardDataModel()
        {
            // Any result other than Success becomes null, which every caller in this class maps to
            // an empty list or zero.
            var result = EmbeddedComm_Engine.SyncEngine.SyncEngineService.GetDashboardDataModel(out JalvaRa.SyncEngine.Dashboard.DataModel model);
            if (result != JalvaRa.SyncEngine.SfResult.Success)
            {
                return null;
            }
            return model;
        }

        private static JalvaRa.SyncEngine.Dashboard.ProgressSnapshot? GetDashboardProgress()
        {
            return GetDashboardDataModel()?.Progress.GetProgress();
        }

        public static long ItemCountsDone()
        {
            return GetDashboardProgress()?.ItemsDone ?? 0;
        }

        public static long ItemCountsTotal()
        {
            return GetDashboardProgress()?.ItemsTotal ?? 0;
        }

        public static long SecondsRemaining()
        {
            // The cast truncates toward zero, so 90.7 seconds remaining becomes 90; with no
            // progress snapshot the result is 0.
            return (long)(GetDashboardProgress()?.TimeRemaining.TotalSeconds ?? 0);
        }

        public static long UnixEpochTimeLastSynced()
        {
            var lastSyncedAt = GetDashboardDataModel()?.Progress.GetLastSyncedAt();
            // Zero stands both for a missing data model and for an engine that has no last-synced
            // time.
            if (!lastSyncedAt.HasValue)
            {
                return 0;
            }

            return (long)TimeSinceUnixEpoch(lastSyncedAt.Value).TotalSeconds;
        }

        private static TimeSpan TimeSinceUnixEpoch(DateTime dt)
        {
            // The value is converted to UTC first, so a local time is shifted by its offset before
            // subtraction; one day after the epoch in UTC yields 86400 seconds.
            var epoch = new DateTime(1970, 1, 1);
            return dt.ToUniversalTime() - epoch;
        }
    }

    public class LibCrashReporter
    {
        [DllImport("libCrashReporter")]
        public static extern bool StartCrashReporter();
    }
}

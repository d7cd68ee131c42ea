using System;
using System.IO;
using System.Threading;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.Sync.Service.Authentication;
using SyncCommon.Network;
using SyncCommon.Settings;
using SyncCommon.SyncEngine.ENS;
using SyncEngineDirectAPI;

namespace SyncTests
{
    /// <summary>
    /// The sync engine on a configured account over the cloud, built and started as the tray
    /// program's MainInner does it, with the screens' DirectAPI over it.
    /// </summary>
    internal sealed class RunningEngine : IDisposable
    {
        private readonly Thread _engineThread;

        public RunningEngine(SignedInCloud cloud)
        {
            Cloud = cloud;
            Settings.User.IsConfigured = true;
            Settings.Folders.RootLocation = Path.Combine(cloud.Home.Root, "MeldaRix");
            Directory.CreateDirectory(Settings.Folders.RootLocation);
            // What the tray program's SetWinMaxFolderLength measures at its start.
            Settings.FileSystem.MaxFolderLength = 260;

            var initialized = new ManualResetEventSlim();
            cloud.Events.Subscribe(new SyncEventHandler<SyncEngineInitializedEvent>(e => initialized.Set()));
            var apiCallHeaders = new ApiCallHeaders();
            var clientProvider = new MeldaRixClientProvider(apiCallHeaders);
            var authService = SyncAuthenticationService.Create(cloud.Events, clientProvider);
            var ensEventDetector = new SelfInducedEventDetector(apiCallHeaders.EnsReporter());
            var networkMonitor = new AvailabilityMonitor(new ApiTestUrl(cloud.Events));
            SystemStatusTransitionManagerFactory.Create(cloud.Events, networkMonitor);
            Engine = new SyncEngine(networkMonitor, authService, clientProvider, cloud.Events, ensEventDetector);
            _engineThread = new Thread(() => Started = Engine.Start()) { IsBackground = true };
            _engineThread.Start();
            while (!initialized.IsSet && _engineThread.IsAlive)
            {
                initialized.Wait(100);
            }

            Api = new DirectAPI(Engine.SyncEngineService, cloud.Events);
        }

        public SignedInCloud Cloud { get; }
        public SyncEngine Engine { get; }
        public DirectAPI Api { get; }
        public bool Started { get; private set; }
        public string RootLocation => Settings.Folders.RootLocation;

        /// <summary>
        /// The close steps of the tray program: the close request, then Stop.
        /// </summary>
        public void Dispose()
        {
            SFSUtils.ShutdownSyncEngine();
            Engine.Stop();
            _engineThread.Join(TimeSpan.FromSeconds(30));
        }
    }
}

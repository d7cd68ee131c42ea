using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using JalvaRa.API;
using JalvaRa.SyncEngine;
using MeldaRix.Api.Client;
using FileLock = MeldaRix.Api.Client.Models.FileLock;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.UINotifications;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Xunit;

namespace SyncTests
{
    /// <summary>
    /// The engine's IPC server as a shell integration (overlays, context menu) reaches it.
    /// </summary>
    public class ShellIntegrationTests
    {
        /// <summary>
        /// A shell integration's connection, through the calls of the native IPC library: connect,
        /// the handshake, then one JSON request and its answer at a time.
        /// </summary>
        private sealed class ShellConnection : IDisposable
        {
            private readonly int _handle;

            public ShellConnection()
            {
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcInitialize());
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcCreate(out _handle));
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcConnect(_handle, Encoding.UTF8.GetBytes("GarsaVanEngineIPC2\0")));
                string greeting;
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcReceiveString(_handle, out greeting));
                Assert.Equal("MELDARIX.COM", greeting);
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcSend(_handle, Encoding.UTF8.GetBytes("OBROTRO.COM\0")));
            }

            public JObject Ask(string request)
            {
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcSend(_handle, Encoding.UTF8.GetBytes(request + "\0")));
                string answer;
                Assert.Equal(SfResult.Success, LibSfIpc.SfIpcReceiveString(_handle, out answer));
                return JObject.Parse(answer);
            }

            public JObject Ask(string command, string localPath)
            {
                return Ask(new JObject { { "command", command }, { "localPath", localPath } }.ToString(Formatting.None));
            }

            public SfResult Receive()
            {
                string answer;
                return LibSfIpc.SfIpcReceiveString(_handle, out answer);
            }

            public void Dispose()
            {
                LibSfIpc.SfIpcDestroy(_handle);
                LibSfIpc.SfIpcUninitialize();
            }
        }

        private static SfResult Result(JObject answer)
        {
            return (SfResult)(uint)(int)answer["response"]["SfResult"];
        }

        private static void WaitUntil(Func<bool> condition)
        {
            Assert.True(Wait.Until(condition, 60), "timed out");
        }

        /// <summary>
        /// A job on the home folder with Docs/plan.txt made on disk, once it is synced.
        /// </summary>
        private static string SyncedFile(RunningEngine engine, ShellConnection shell, out SyncJobModel job)
        {
            var jobPath = Path.Combine(engine.RootLocation, "Personal Folders");
            job = engine.Api.AddSyncJob(new SyncJobModel { FolderId = engine.Cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = jobPath });
            var file = Path.Combine(jobPath, "Docs", "plan.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "the plan");
            WaitUntil(() => (int)shell.Ask("GetFileStates", file)["fileState"] == (int)SfFileState.Synced);
            // The file monitor's events of the write come after the upload and sync the file once
            // more.
            Thread.Sleep(1000);
            WaitUntil(() => (int)shell.Ask("GetFileStates", file)["fileState"] == (int)SfFileState.Synced);
            return file;
        }

        [Fact]
        public void AShellIntegrationGetsTheStatesOfASyncedFileChecksItOutAndInAndSharesIt()
        {
            using (var cloud = new SignedInCloud())
            using (var engine = new RunningEngine(cloud))
            using (var shell = new ShellConnection())
            {
                SyncJobModel job;
                var file = SyncedFile(engine, shell, out job);
                var docs = Path.GetDirectoryName(file);
                var api = cloud.Wrapper();
                var fileId = api.GetItemInfo("/Personal Folders/Docs/plan.txt").ID;

                var jobAnswer = shell.Ask("GetJobForPath", file);
                Assert.Equal(SfResult.Success, Result(jobAnswer));
                Assert.Equal(job.Id, (uint)jobAnswer["SyncJob"]["Id"]);
                Assert.Equal(cloud.HomeFolderId, (string)jobAnswer["SyncJob"]["FolderId"]);
                Assert.Equal(job.Id, (uint)shell.Ask("{\"command\":\"GetHomeOrFirstJob\"}")["SyncJob"]["Id"]);
                Assert.Equal((int)GarsaVanJobState.Running, (int)shell.Ask("{\"command\":\"GetJobState\",\"jobId\":" + job.Id + "}")["jobState"]);
                Assert.True((bool)shell.Ask("GetFolderSupportsVersions", docs)["folderSupportsVersions"]);
                var info = shell.Ask("GetInfoForPath", file)["SyncItem"];
                Assert.Equal((int)SfFileState.Synced, (int)info["fileState"]);
                Assert.Equal((int)SFCheckedOutState.CICO_NONE, (int)info["cicoState"]);

                // Check-out locks the file in the cloud for the user; check-in releases the lock.
                Assert.Equal(SfResult.Success, Result(shell.Ask("CheckOutFile", file)));
                Assert.Equal(cloud.Store.Account.UserId, api.CheckoutOwnerID(fileId));
                Assert.Equal((int)SFCheckedOutState.CICO_USER, (int)shell.Ask("GetCicoState", file)["cicoState"]);
                Assert.Equal((int)SfFileState.CheckedOut, (int)shell.Ask("GetFileStates", file)["fileState"]);
                Assert.Equal("ann@acme.test", (string)shell.Ask("GetFileLockOwnerUserName", file)["userName"]);
                Assert.Equal(SfResult.Success, Result(shell.Ask("CheckInFile", file)));
                Assert.Equal(string.Empty, api.CheckoutOwnerID(fileId));
                Assert.Equal((int)SFCheckedOutState.CICO_NONE, (int)shell.Ask("GetCicoState", file)["cicoState"]);
                Assert.Equal((int)SfFileState.Synced, (int)shell.Ask("GetFileStates", file)["fileState"]);

                // The link is a share of the file that the cloud holds.
                var url = (string)shell.Ask("GetFileLink", file)["url"];
                Assert.StartsWith("https://acme.meldarix.test/d/", url);
                var share = JObject.Parse(File.ReadAllText(Path.Combine(cloud.Store.Folder, "index.json")))["Shares"].Single();
                Assert.Equal(url.Substring(url.LastIndexOf('/') + 1), (string)share["Id"]);
                Assert.Equal(fileId, (string)share["ItemIds"].Single());

                // A file has no folder address; the logoff request is refused by the engine.
                Assert.Equal(SfResult.OperationFailed, Result(shell.Ask("GetFolderUrl", file)));
                Assert.Equal(SfResult.LogoutFail, Result(shell.Ask("{\"command\":\"PrepareForLogoff\"}")));

                // Under Mono the engine hands the move into the personal folder to the screens.
                var moves = new BlockingCollection<MoveItemEvent>();
                cloud.Events.Subscribe(new SyncEventHandler<MoveItemEvent>(moves.Add));
                Settings.Folders.Personal = job.LocalFolderPath;
                var outside = cloud.WriteLocalFile("notes.txt", new byte[] { 1 });
                Assert.Equal(SfResult.Success, Result(shell.Ask("MoveToMeldaRix", outside)));
                MoveItemEvent move;
                Assert.True(moves.TryTake(out move, TimeSpan.FromSeconds(10)));
                Assert.Equal(outside, move.FilePath);
            }
        }

        [Fact]
        public void AShellIntegrationGetsTheWebAddressOfASyncedFolderFromTheAccountsSite()
        {
            using (var cloud = new SignedInCloud())
            using (var engine = new RunningEngine(cloud))
            using (var shell = new ShellConnection())
            using (var site = Process.Start(new ProcessStartInfo("mono", "\"" + TestHome.Program("stubs/WebSite", "WebSite.exe") + "\" 0 \"" + Path.Combine(cloud.Home.Root, "site") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var validation = ServicePointManager.ServerCertificateValidationCallback;
                var proxy = Environment.GetEnvironmentVariable("http_proxy");
                try
                {
                    // The stand-in prints its address and its certificate's file at its start.
                    // The Mac branch keeps no proxy settings of its own, so the program takes
                    // the system's proxy, which Mono reads from http_proxy.
                    Environment.SetEnvironmentVariable("http_proxy", site.StandardOutput.ReadLine().Substring("Proxy: ".Length));
                    var certificate = new X509Certificate2(site.StandardOutput.ReadLine().Split(new[] { ": " }, StringSplitOptions.None)[1]);
                    // Mono fixes the folder of the user's certificate store at the process's first
                    // use of it, and each test has a HOME of its own, so the test host does not see
                    // a trust that cert-sync --user adds to this test's HOME: it trusts the
                    // stand-in's certificate in this process alone.
                    // The engine asks the site after it looks the folder up in the cloud, which
                    // refuses an ended session too; so a session to end ends in between, as the
                    // engine connects to the site.
                    string ending = null;
                    ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) =>
                    {
                        if (ending != null)
                        {
                            cloud.Store.EndSession(ending);
                        }

                        return errors == SslPolicyErrors.None || (errors == SslPolicyErrors.RemoteCertificateChainErrors && presented.GetCertHashString() == certificate.GetCertHashString());
                    };
                    SyncJobModel job;
                    var docs = Path.GetDirectoryName(SyncedFile(engine, shell, out job));
                    var docsId = cloud.Wrapper().GetItemInfo("/Personal Folders/Docs").ID;

                    var answer = shell.Ask("GetFolderUrl", docs);
                    Assert.Equal(SfResult.Success, Result(answer));
                    var url = (string)answer["url"];
                    Assert.StartsWith("https://acme.meldarix.test/login.aspx?username=ann%40acme.test&authid=", url);
                    Assert.EndsWith("&cmd=f&id=" + docsId, url);

                    ending = url.Split('&').Single(p => p.StartsWith("authid=")).Substring("authid=".Length);
                    Assert.Equal(SfResult.LoginFail, Result(shell.Ask("GetFolderUrl", docs)));
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = validation;
                    Environment.SetEnvironmentVariable("http_proxy", proxy);
                    site.Kill();
                    site.WaitForExit();
                }
            }
        }

        [Fact]
        public void AFileThatAnotherUserLocksShowsAsCheckedOutByThem()
        {
            using (var cloud = new SignedInCloud())
            using (var engine = new RunningEngine(cloud))
            using (var shell = new ShellConnection())
            {
                SyncJobModel job;
                var file = SyncedFile(engine, shell, out job);
                var bob = new InternalMeldaRixClient("https://acme.meldarix.test/sf/v3");
                bob.AddOAuthCredentials(cloud.Store.IssueToken("acme", "bob@acme.test"));
                bob.FileLock.CreateByItem(bob.Items.GetAlias(cloud.Wrapper().GetItemInfo("/Personal Folders/Docs/plan.txt").ID), new FileLock()).Execute();

                engine.Api.SyncAllSyncJobs();
                WaitUntil(() => (int)shell.Ask("GetCicoState", file)["cicoState"] == (int)SFCheckedOutState.CICO_OTHERUSER);
                // The overlay is the same for any check-out; the check-out state tells whose it is.
                Assert.Equal((int)SfFileState.CheckedOut, (int)shell.Ask("GetFileStates", file)["fileState"]);
                Assert.Equal("bob@acme.test", (string)shell.Ask("GetFileLockOwnerUserName", file)["userName"]);
                Assert.Equal(SfResult.CICOConflict, Result(shell.Ask("CheckOutFile", file)));
            }
        }

        [Fact]
        public void BadRequestsGetTheirErrorAndTheEngineServesUntilTheCloseRequest()
        {
            using (var cloud = new SignedInCloud())
            {
                var engine = new RunningEngine(cloud);
                var shell = new ShellConnection();
                // No job was saved when the engine started.
                Assert.Equal(SfResult.Sync_NotConfigured, Result(shell.Ask("{\"command\":\"IsSyncConfigured\"}")));
                Assert.Equal(SfResult.Common_ArgError, Result(shell.Ask("{\"command\":\"GetFileStates\"}")));
                Assert.Equal(SfResult.Common_ArgError, Result(shell.Ask("GetJobForPath", cloud.Home.Root)));
                Assert.Equal(SfResult.Common_Unimplemented, Result(shell.Ask("{\"command\":\"Rename\"}")));
                Assert.Equal(SfResult.Common_ArgError, Result(shell.Ask("not json")));
                Assert.False(engine.Started);

                engine.Dispose();

                Assert.True(engine.Started);
                Assert.Equal(SfResult.IpcDisconnected, shell.Receive());
                shell.Dispose();
                int handle;
                LibSfIpc.SfIpcCreate(out handle);
                Assert.Equal(SfResult.SfError_IpcNotFound, LibSfIpc.SfIpcConnect(handle, Encoding.UTF8.GetBytes("GarsaVanEngineIPC2\0")));
                LibSfIpc.SfIpcDestroy(handle);
            }
        }
    }
}

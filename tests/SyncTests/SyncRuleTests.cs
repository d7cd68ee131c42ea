using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRa.API;
using JalvaRa.MacDefaults;
using JalvaRa.SyncEngine;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.Services;
using SyncCommon.Events.Models.Telemetry;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Xunit;
using Folder = MeldaRix.Api.Client.Models.Folder;
using Item = MeldaRix.Api.Client.Models.Item;
using UploadMethod = MeldaRix.Api.Client.Models.UploadMethod;
using UploadRequestParams = MeldaRix.Api.Client.Models.UploadRequestParams;

namespace SyncTests
{
    /// <summary>
    /// The sync rules, each through the engine as the tray program starts it, with the home folder
    /// as a job added through DirectAPI, and another device writing to the cloud.
    /// </summary>
    public class SyncRuleTests
    {
        /// <summary>
        /// Both client dates of every upload by the other device. Downloads should carry it as
        /// their last write time.
        /// </summary>
        private static readonly DateTime Yesterday = new DateTime(2026, 3, 5, 10, 20, 30, DateTimeKind.Utc);

        [Fact]
        public void CloudFilesAndFoldersArriveWithTheirContentAndTimesAndASecondRunTransfersNothing()
        {
            using (var sync = new SyncedHome())
            {
                DefaultsHelper.SaveBooleanValue(SfAppDomain.SfDesktop, "PersistFileTimestamp", true);
                var docs = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Docs");
                var deep = sync.Other.CreateFolder(docs, "Deep");
                sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Empty");
                sync.Other.Upload(sync.Cloud.HomeFolderId, "a.txt", "alpha");
                sync.Other.Upload(docs, "b.txt", "beta");
                sync.Other.Upload(deep, "c.txt", "gamma");

                sync.Start();

                // c.txt lies deepest, so it is the one awaited. The other files are read once it
                // is there.
                Assert.True(Eventually(() => sync.Local("Docs/Deep/c.txt") == "gamma"));
                Assert.Equal("alpha", sync.Local("a.txt"));
                Assert.Equal("beta", sync.Local("Docs/b.txt"));
                Assert.True(Directory.Exists(sync.LocalPath("Empty")));
                Assert.Equal(Yesterday, File.GetLastWriteTimeUtc(sync.LocalPath("Docs/Deep/c.txt")));

                // Taken once the count has stopped moving, so late transfers of the first sync are
                // not charged to the second run.
                var transfers = sync.SettledTransfers();
                sync.RunAndWait();
                // The second run must find nothing to transfer.
                Assert.Equal(transfers, sync.Transfers);
                // The first entry of each listing is skipped, as throughout these tests. The home
                // folder should then hold exactly these three items, the empty folder included.
                Assert.Equal(new[] { "a.txt", "Docs", "Empty" }, sync.Cloud.Wrapper().GetDirectory(sync.Cloud.HomeFolderId, false, false).Skip(1).Select(e => e.FileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void LocalFilesAndFoldersGoUpWithoutARunAndAChangedFileBecomesANewVersion()
        {
            using (var sync = new SyncedHome())
            {
                // The engine starts before the files exist, so they go up through the file
                // monitor, not a startup scan.
                sync.Start();
                sync.WriteLocal("notes.txt", "first");
                Directory.CreateDirectory(sync.LocalPath("Photos"));
                sync.WriteLocal("Photos/cat.jpg", "meow");

                Assert.True(Eventually(() => sync.CloudFile("Photos", "cat.jpg") != null && sync.CloudFile(null, "notes.txt") != null));
                var notes = sync.CloudFile(null, "notes.txt");
                // Cloud hashes are compared without regard to case, since the helper below yields
                // lower-case hex.
                Assert.Equal(Hash("first"), notes.Hash, StringComparer.OrdinalIgnoreCase);
                Assert.Equal(Hash("meow"), sync.CloudFile("Photos", "cat.jpg").Hash, StringComparer.OrdinalIgnoreCase);

                sync.WriteLocal("notes.txt", "second, longer");
                // A changed file becomes a new cloud item with a new id.
                Assert.True(Eventually(() => sync.CloudFile(null, "notes.txt").ID != notes.ID));
                var versions = sync.Cloud.Wrapper().GetFileVersions(notes.StreamId);
                // The versions share the first upload's stream and are listed newest first.
                Assert.Equal(new[] { Hash("second, longer"), Hash("first") }, versions.Select(v => v.Hash.ToLowerInvariant()));
            }
        }

        [Fact]
        public void RenamesAndMovesReachTheOtherSideAsRenames()
        {
            using (var sync = new SyncedHome())
            {
                var reports = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Reports");
                var archive = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Archive");
                var q1 = sync.Other.Upload(reports, "q1.txt", "first quarter");
                sync.Other.Upload(reports, "q2.txt", "second quarter");
                var plans = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Plans");
                sync.Other.Upload(plans, "p.txt", "plan");
                sync.Start();
                Assert.True(Eventually(() => sync.Local("Plans/p.txt") == "plan" && sync.Local("Reports/q1.txt") != null && sync.Local("Reports/q2.txt") != null));
                // The baseline for counting the transfers caused by the renames and moves below.
                var transfers = sync.SettledTransfers();

                // Cloud to disk: a file renamed, a folder renamed, a file moved. The code has no rule
                // for a move between cloud folders: the file comes down in its new folder and the
                // old copy goes to the trash.
                sync.Other.Rename(q1, "q1-final.txt");
                sync.Other.Move(sync.CloudFile("Reports", "q2.txt").ID, archive);
                sync.Other.Rename(plans, "Plans 2027");
                // Only the move costs a transfer (the download into Archive). Both renames come
                // through without one.
                Assert.True(Eventually(() => sync.Local("Reports/q1-final.txt") == "first quarter"
                    && sync.Local("Archive/q2.txt") == "second quarter" && sync.Local("Plans 2027/p.txt") == "plan" && sync.Transfers == transfers + 1));
                Assert.False(File.Exists(sync.LocalPath("Reports/q1.txt")));
                Assert.False(File.Exists(sync.LocalPath("Reports/q2.txt")));
                Assert.False(Directory.Exists(sync.LocalPath("Plans")));

                // Disk to cloud: a file renamed, a file moved, a folder moved and renamed; the cloud
                // items keep their ids. Directory.Move renames as a file manager does (File.Move
                // under Mono links the new name and unlinks the old).
                var q2 = sync.CloudFile("Archive", "q2.txt").ID;
                Directory.Move(sync.LocalPath("Reports/q1-final.txt"), sync.LocalPath("Reports/q1-2026.txt"));
                Directory.Move(sync.LocalPath("Archive/q2.txt"), sync.LocalPath("Reports/q2.txt"));
                Directory.Move(sync.LocalPath("Plans 2027"), sync.LocalPath("Archive/Plans 2028"));
                // Each cloud item must keep its id, so these arrive as updates rather than new
                // uploads.
                Assert.True(Eventually(() => sync.CloudFile("Reports", "q1-2026.txt")?.ID == q1 && sync.CloudFile("Reports", "q2.txt")?.ID == q2
                    && sync.CloudFile("Archive", "Plans 2028")?.ID == plans));
                Assert.Null(sync.CloudFile("Archive", "q2.txt"));
                Assert.Null(sync.CloudFile(null, "Plans 2027"));
                // The moved folder still holds its one file.
                Assert.Single(sync.Cloud.Wrapper().GetDirectory(plans, false, false).Skip(1));
                // Nothing was transferred for the local renames and moves.
                Assert.Equal(transfers + 1, sync.Transfers);
            }
        }

        [Fact]
        public void DeletesReachTheOtherSide()
        {
            using (var sync = new SyncedHome())
            {
                var old = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Old");
                sync.Other.Upload(old, "o.txt", "old");
                var gone = sync.Other.Upload(sync.Cloud.HomeFolderId, "gone.txt", "gone");
                var kept = sync.Other.Upload(sync.Cloud.HomeFolderId, "kept.txt", "kept");
                sync.Start();
                Assert.True(Eventually(() => sync.Local("Old/o.txt") != null && sync.Local("gone.txt") != null && sync.Local("kept.txt") != null));

                // The engine subscribes to no delete events: a cloud delete comes with the next sync.
                sync.Other.Delete(gone);
                sync.Other.Delete(old);
                // The job id is kept as uint; this call takes an int.
                sync.Engine.Api.RunSyncJob((int)sync.JobId);
                Assert.True(Eventually(() => !File.Exists(sync.LocalPath("gone.txt")) && !Directory.Exists(sync.LocalPath("Old"))));
                // The local copy of the cloud-deleted file is expected in the trash under the test
                // home, with its content intact.
                var trash = Path.Combine(sync.Cloud.Home.Root, ".local", "share", "Trash", "files");
                Assert.Equal("gone", File.ReadAllText(Path.Combine(trash, "gone.txt")));

                File.Delete(sync.LocalPath("kept.txt"));
                // A local delete reaches the cloud without a run; the test waits until the item
                // can no longer be looked up.
                Assert.True(Eventually(() => sync.Cloud.Wrapper().GetItemInfoByID(kept) == null));
            }
        }

        [Fact]
        public void AFileChangedOnBothSidesWithoutFileVersionsLeavesTheirEditAsAConflictCopy()
        {
            using (var sync = new SyncedHome())
            {
                // Turned off before the conflict is made, so the cloud keeps no older version and
                // the engine has to make a copy instead.
                sync.Cloud.Store.ChangeAccount(account => account.FileVersioning = false);
                ChangeOnBothSides(sync);
                // The copy renamed in the cloud comes down with the next sync, here the user's
                // "sync now", which runs after the sync that the resume started.
                sync.Engine.Api.SyncAllSyncJobs();

                Assert.True(Eventually(() => sync.Local("plan - Conflict.txt") == "their edit"
                    && string.Equals(sync.CloudFile(null, "plan.txt")?.Hash, Hash("my edit"), StringComparison.OrdinalIgnoreCase)));
                Assert.Equal("my edit", sync.Local("plan.txt"));
                // The renamed copy in the cloud holds the other device's edit. The local edit has
                // taken the original name.
                Assert.Equal(Hash("their edit"), sync.CloudFile(null, "plan - Conflict.txt").Hash, StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void AFileChangedOnBothSidesWithFileVersionsKeepsTheirEditAsAnOlderVersion()
        {
            using (var sync = new SyncedHome())
            {
                ChangeOnBothSides(sync);

                Assert.True(Eventually(() => string.Equals(sync.CloudFile(null, "plan.txt")?.Hash, Hash("my edit"), StringComparison.OrdinalIgnoreCase)));
                var versions = sync.Cloud.Wrapper().GetFileVersions(sync.CloudFile(null, "plan.txt").StreamId);
                // Newest first: the local edit, then the other device's edit, then the original.
                Assert.Equal(new[] { Hash("my edit"), Hash("their edit"), Hash("original") }, versions.Select(v => v.Hash.ToLowerInvariant()));
                Assert.Equal("my edit", sync.Local("plan.txt"));
                // With versions on, no conflict copy appears beside plan.txt.
                Assert.Single(Directory.GetFiles(sync.JobPath));
            }
        }

        /// <summary>
        /// A synced file that the other device and this one both change while sync is paused.
        /// </summary>
        private static void ChangeOnBothSides(SyncedHome sync)
        {
            sync.Other.Upload(sync.Cloud.HomeFolderId, "plan.txt", "original");
            sync.Start();
            Assert.True(Eventually(() => sync.Local("plan.txt") == "original"));

            // Sync is paused here so that neither edit is transferred before the resume.
            sync.Engine.Api.PauseAllSyncJobs(true);
            sync.WriteLocal("plan.txt", "my edit");
            sync.Other.Upload(sync.Cloud.HomeFolderId, "plan.txt", "their edit");
            // The file monitor's event of the local edit comes while paused (and is halted), so
            // that the sync at the resume meets both changes at once.
            Thread.Sleep(2000);
            sync.Engine.Api.ResumeAllSyncJobs(true);
        }

        [Fact]
        public void AnExcludedFolderStaysInTheCloudUntilTheExclusionIsRemoved()
        {
            using (var sync = new SyncedHome())
            {
                var big = sync.Other.CreateFolder(sync.Cloud.HomeFolderId, "Big");
                sync.Other.Upload(big, "one.bin", "one");
                sync.Other.Upload(sync.Cloud.HomeFolderId, "small.txt", "small");
                sync.Start();
                Assert.True(Eventually(() => sync.Local("Big/one.bin") != null && sync.Local("small.txt") != null));

                // Adding the exclusion removes the local folder at once, as checked on the next
                // line.
                sync.Engine.Api.AddExcludedFolderForJob(sync.JobId, big, sync.LocalPath("Big"));
                Assert.False(Directory.Exists(sync.LocalPath("Big")));
                sync.Other.Upload(big, "two.bin", "two");
                sync.Other.Upload(sync.Cloud.HomeFolderId, "later.txt", "later");
                // The arrival of later.txt shows that a sync ran after the exclusion, and it still
                // did not bring back Big.
                Assert.True(Eventually(() => sync.Local("later.txt") == "later"));
                sync.RunAndWait();
                Assert.False(Directory.Exists(sync.LocalPath("Big")));
                // The excluded folder is untouched in the cloud: both files are there.
                Assert.Equal(2, sync.Cloud.Wrapper().GetDirectory(big, false, false).Skip(1).Count());

                sync.Engine.Api.RemoveExcludedFolderForJob(sync.JobId, big, sync.LocalPath("Big"));
                Assert.True(Eventually(() => sync.Local("Big/one.bin") == "one" && sync.Local("Big/two.bin") == "two"));
            }
        }

        [Fact]
        public void PauseStopsNewTransfersAndResumeCatchesUp()
        {
            using (var sync = new SyncedHome())
            {
                sync.Start();
                // At least one pass must be done, so the pause falls after the startup sync.
                Assert.True(Eventually(() => sync.Passes > 0));

                sync.Engine.Api.PauseAllSyncJobs(true);
                sync.Other.Upload(sync.Cloud.HomeFolderId, "while-paused.txt", "down");
                sync.WriteLocal("local-while-paused.txt", "up");
                // The window in which nothing may move in either direction.
                Thread.Sleep(3000);
                Assert.False(File.Exists(sync.LocalPath("while-paused.txt")));
                Assert.Null(sync.CloudFile(null, "local-while-paused.txt"));
                // The start had nothing to transfer, so the count stays zero only if the pause
                // held.
                Assert.Equal(0, sync.Transfers);

                sync.Engine.Api.ResumeAllSyncJobs(true);
                Assert.True(Eventually(() => sync.Local("while-paused.txt") == "down" && sync.CloudFile(null, "local-while-paused.txt") != null));
            }
        }

        [Fact]
        public void AnotherDevicesChangeStartsASyncAndOwnChangesAreNotEchoed()
        {
            using (var sync = new SyncedHome())
            {
                sync.Start();
                Assert.True(Eventually(() => sync.Passes > 0));
                // Passes are counted from here on, so only the pass started by the other device's
                // upload is counted.
                var passes = sync.Passes;

                sync.Other.Upload(sync.Cloud.HomeFolderId, "from-b.txt", "b");
                Assert.True(Eventually(() => sync.Local("from-b.txt") == "b" && sync.Passes > passes));

                sync.WriteLocal("mine.txt", "mine");
                Assert.True(Eventually(() => sync.CloudFile(null, "mine.txt") != null));
                passes = sync.Passes;
                // No pass may follow this device's own upload within three seconds.
                Thread.Sleep(3000);
                Assert.Equal(passes, sync.Passes);
            }
        }

        [Fact]
        public void TheFailsafeTimerSyncsWhatNoEventAnnounced()
        {
            using (var sync = new SyncedHome())
            {
                var started = DateTime.UtcNow;
                sync.Start();
                Assert.True(Eventually(() => sync.Passes > 0));

                // Written as this device, so no ENS event comes for it.
                sync.Other.Upload(sync.Cloud.HomeFolderId, "quiet.txt", "quiet", Settings.Device.EnsDeviceId);
                Thread.Sleep(3000);
                // Three seconds on, no event-driven sync has brought the file.
                Assert.False(File.Exists(sync.LocalPath("quiet.txt")));
                // Up to 90 seconds are allowed, since only the timer can bring the file.
                Assert.True(Eventually(() => sync.Local("quiet.txt") == "quiet", 90));
                // The file came through the timer, which does not fire sooner than a minute after
                // the engine started.
                Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public void ARestartedEngineResumesFromThePrimeDatabaseWithoutTransferringAgain()
        {
            using (var sync = new SyncedHome())
            {
                sync.Other.Upload(sync.Cloud.HomeFolderId, "a.txt", "alpha");
                sync.Start();
                sync.WriteLocal("b.txt", "beta");
                Assert.True(Eventually(() => sync.Local("a.txt") == "alpha" && sync.CloudFile(null, "b.txt") != null));
                var transfers = sync.SettledTransfers();

                var passes = sync.Passes;
                // The new engine uses the same home and job folder, and does not add the job
                // again.
                sync.Restart();
                // The startup sync: a cloud pass and a local pass.
                Assert.True(Eventually(() => sync.Passes >= passes + 2));
                sync.RunAndWait();
                Assert.Equal(transfers, sync.Transfers);
                // The restart neither lost nor duplicated the job.
                Assert.Single(sync.Engine.Api.GetSyncJobs());
            }
        }

        [Fact]
        public void ACloudFileWhoseNameIsTooLongIsListedAsAnError()
        {
            using (var sync = new SyncedHome())
            {
                // 176 characters plus ".txt" make 180. The test expects the engine to refuse this
                // name.
                var name = new string('n', 176) + ".txt";
                sync.Other.Upload(sync.Cloud.HomeFolderId, name, "long");
                sync.Other.Upload(sync.Cloud.HomeFolderId, "short.txt", "short");
                sync.Start();

                // The short file arriving shows that one bad name does not stop the rest of the
                // sync.
                Assert.True(Eventually(() => sync.Local("short.txt") == "short" && sync.Engine.Api.Dashboard.ErrorFiles.Get(10).Any()));
                var error = sync.Engine.Api.Dashboard.ErrorFiles.Get(10).Single();
                Assert.Equal(sync.LocalPath(name), error.LocalPath);
                Assert.Equal(FileErrorCode.TargetFileNameTooLong, error.ErrorCode);
                Assert.False(File.Exists(sync.LocalPath(name)));
            }
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 bytes.
        /// </summary>
        private static string Hash(string content)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(content)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Polls the condition for up to the given number of seconds; 30 unless the test asks for
        /// more.
        /// </summary>
        private static bool Eventually(Func<bool> condition, int seconds = 30)
        {
            return Wait.Until(condition, seconds);
        }

        /// <summary>
        /// A signed-in account whose home folder is synced by the running engine, counting the
        /// engine's transfers and finished sync passes.
        /// </summary>
        private sealed class SyncedHome : IDisposable
        {
            private int _transfers;
            private int _passes;

            public SyncedHome()
            {
                Cloud = new SignedInCloud();
                Other = new OtherDevice(Cloud);
                // Both counters are subscribed before any engine starts, so no transfer or pass
                // goes uncounted.
                Cloud.Events.Subscribe(new SyncEventHandler<TransferSucceededEvent>(e => Interlocked.Increment(ref _transfers)));
                Cloud.Events.Subscribe(new SyncEventHandler<CloudOrLocalCheckCompletedEvent>(e => Interlocked.Increment(ref _passes)));
            }

            public SignedInCloud Cloud { get; }
            public OtherDevice Other { get; }
            public RunningEngine Engine { get; private set; }
            public uint JobId { get; private set; }
            // The home job's folder bears the cloud folder's name, as the preferences screen makes it.
            public string JobPath => Path.Combine(Cloud.Home.Root, "MeldaRix", "Personal Folders");
            /// <summary>
            /// The counters are bumped by event handlers and read by the test thread, hence the
            /// interlocked writes and volatile reads.
            /// </summary>
            public int Transfers => Volatile.Read(ref _transfers);
            public int Passes => Volatile.Read(ref _passes);

            public void Start()
            {
                Engine = new RunningEngine(Cloud);
                // The engine is created first, then the job is added through its API.
                JobId = Engine.Api.AddSyncJob(new SyncJobModel { FolderId = Cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = JobPath }).Id;
            }

            public void Restart()
            {
                // The old engine is disposed before the new one starts, so the two never run
                // against the same job folder.
                Engine.Dispose();
                Engine = new RunningEngine(Cloud);
            }

            /// <summary>
            /// The count of transfers once it has not changed for a second (several downloads
            /// into one folder may go as one batch).
            /// </summary>
            public int SettledTransfers()
            {
                var transfers = Transfers;
                // Resetting to -1 makes the loop start again at 0 after a change. The count is
                // returned only after five quiet 200 ms sleeps in a row: one second.
                for (var stable = 0; stable < 5; stable++)
                {
                    Thread.Sleep(200);
                    if (Transfers != transfers)
                    {
                        transfers = Transfers;
                        stable = -1;
                    }
                }

                return transfers;
            }

            /// <summary>
            /// Runs the job as the screens do and waits for its pass to end.
            /// </summary>
            public void RunAndWait()
            {
                var passes = Passes;
                Engine.Api.RunSyncJob((int)JobId);
                Assert.True(Eventually(() => Passes > passes));
                // A second more, for work that ends after the pass is reported.
                Thread.Sleep(1000);
            }

            public string LocalPath(string relative)
            {
                return Path.Combine(JobPath, relative);
            }

            public string Local(string relative)
            {
                return TestHome.ReadText(LocalPath(relative));
            }

            public void WriteLocal(string relative, string content)
            {
                File.WriteAllText(LocalPath(relative), content);
            }

            /// <summary>
            /// The cloud item of this name in the home folder or in its subfolder, or null.
            /// </summary>
            public DirectoryEntry4 CloudFile(string folder, string name)
            {
                var api = Cloud.Wrapper();
                var folderId = Cloud.HomeFolderId;
                if (folder != null)
                {
                    folderId = api.GetDirectory(folderId, false, false).Skip(1).FirstOrDefault(e => e.FileName == folder)?.ID;
                    if (folderId == null)
                    {
                        return null;
                    }
                }

                return api.GetDirectory(folderId, false, false).Skip(1).FirstOrDefault(e => e.FileName == name);
            }

            public void Dispose()
            {
                Engine?.Dispose();
                Cloud.Dispose();
            }
        }

        /// <summary>
        /// Another device of the same user, writing to the cloud through the store.
        /// </summary>
        private sealed class OtherDevice
        {
            /// <summary>
            /// Every write from this class carries this header, so the engine sees it as another
            /// device's change. Uploads may pass a different id.
            /// </summary>
            private const string DeviceHeader = "X-SFAPI-DeviceId";
            private const string DeviceId = "device-B";
            private readonly InternalMeldaRixClient _client;

            public OtherDevice(SignedInCloud cloud)
            {
                _client = cloud.OtherDevice();
            }

            public string CreateFolder(string parentId, string name)
            {
                return _client.Items.CreateFolder(_client.Items.GetAlias(parentId), new Folder { Name = name }).AddHeader(DeviceHeader, DeviceId).Execute().Id;
            }

            public string Upload(string parentId, string name, string content, string deviceId = DeviceId)
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                // First the upload is specified, carrying the client dates. The bytes then go
                // through the uploader bound to that specification.
                var specification = _client.Items.Upload2(_client.Items.GetAlias(parentId), new UploadRequestParams
                {
                    FileName = name,
                    FileSize = bytes.Length,
                    Method = UploadMethod.SingleChunk,
                    Raw = true,
                    ClientCreatedDate = Yesterday,
                    ClientModifiedDate = Yesterday
                }).AddHeader(DeviceHeader, deviceId).Execute();
                using (var stream = new MemoryStream(bytes))
                {
                    var request = new UploadSpecificationRequest { FileName = name, FileSize = bytes.Length, Method = UploadMethod.SingleChunk, Raw = true };
                    // A single-chunk upload yields exactly one item; its id is returned.
                    return new ScalingFileUploader(_client, request, stream) { UploadSpecification = specification }.Upload().Single().Id;
                }
            }

            public void Rename(string id, string name)
            {
                _client.Items.Update(_client.Items.GetAlias(id), new Item { Name = name, FileName = name }).AddHeader(DeviceHeader, DeviceId).Execute();
            }

            public void Move(string id, string parentId)
            {
                // Only the parent is set, so the name stays as it was.
                _client.Items.Update(_client.Items.GetAlias(id), new Item { Parent = new Folder { Id = parentId } }).AddHeader(DeviceHeader, DeviceId).Execute();
            }

            public void Delete(string id)
            {
                _client.Items.Delete(_client.Items.GetAlias(id)).AddHeader(DeviceHeader, DeviceId).Execute();
            }
        }
    }
}

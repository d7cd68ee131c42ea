using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Xunit;

namespace SyncTests
{
    public class TransferTests
    {
        /// <summary>
        /// 3 × 1024 × 1024 + 17 = 3,145,745 bytes: with 1 MiB chunks, three full chunks and a
        /// 17-byte tail. The byte values wrap through i × 7.
        /// </summary>
        private static readonly byte[] Large = Enumerable.Range(0, 3 * 1024 * 1024 + 17).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public void FilesGoUpAndComeBackAsVersionsOfOneStream()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                var folderId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Photos");
                // Asking again for an existing folder returns its id rather than making a second
                // one.
                Assert.Equal(folderId, api.CreateFolderIfNecessary(cloud.HomeFolderId, "Photos"));

                long reported = 0;
                var first = api.SendFileThreaded(cloud.WriteLocalFile("big.bin", Large), "big.bin", folderId, (done, total) => reported = done,
                    new Obrotro.MeldaRix.Services.UploadConfig { ThreadedUploadParams = new Obrotro.MeldaRix.Services.ThreadedUploadParameters { NumberOfThreads = 3, InitialChunkSize = 1024 * 1024 } }, CancellationToken.None);
                Assert.False(first.Error);
                // The last progress report covers every byte.
                Assert.Equal(Large.Length, reported);

                var downloaded = Path.Combine(cloud.Home.Root, "big.download");
                Assert.True(api.Download(first.Id, Large.Length, 4, downloaded, (done, total) => { }, CancellationToken.None));
                Assert.Equal(Large, File.ReadAllBytes(downloaded));

                var second = api.SendFileSingleChunk(cloud.WriteLocalFile("big.bin", Encoding.UTF8.GetBytes("smaller now")), "big.bin", folderId, (done, total) => { }, null, CancellationToken.None);
                var versions = api.GetFileVersions(api.GetItemInfoByID(second.Id).StreamId);
                // The second upload under the same name joins the first one's stream, newest
                // first.
                Assert.Equal(new[] { second.Id, first.Id }, versions.Select(v => v.ID));
                Assert.Single(versions.Select(v => v.StreamId).Distinct());
                // The folder listing shows only the newest version.
                Assert.Equal(second.Id, api.GetDirectory(folderId, false, false).Single(e => e.Type == "File").ID);
                Assert.Equal(second.Hash, versions[0].Hash);
            }
        }

        [Fact]
        public void ABulkDownloadZipsTheAskedFiles()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                var a = api.SendFileSingleChunk(cloud.WriteLocalFile("a.txt", Encoding.UTF8.GetBytes("alpha")), "a.txt", cloud.HomeFolderId, (d, t) => { }, null, CancellationToken.None);
                var b = api.SendFileSingleChunk(cloud.WriteLocalFile("b.txt", Encoding.UTF8.GetBytes("beta")), "b.txt", cloud.HomeFolderId, (d, t) => { }, null, CancellationToken.None);
                api.SendFileSingleChunk(cloud.WriteLocalFile("c.txt", Encoding.UTF8.GetBytes("gamma")), "c.txt", cloud.HomeFolderId, (d, t) => { }, null, CancellationToken.None);

                var zip = api.BulkDownload(cloud.HomeFolderId, new[] { a.Id, b.Id }.ToList(), 9, Path.Combine(cloud.Home.Root, "files.zip"), (d, t) => { }, CancellationToken.None);
                using (var archive = ZipFile.OpenRead(zip.FullName))
                {
                    // Only the two files asked for are in the archive; c.txt is left out.
                    Assert.Equal(new[] { "a.txt", "b.txt" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
                    using (var reader = new StreamReader(archive.GetEntry("b.txt").Open()))
                    {
                        Assert.Equal("beta", reader.ReadToEnd());
                    }
                }
            }
        }

        [Fact]
        public void MovedAndDeletedItemsLeaveTheirFolder()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                var archiveId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Archive");
                var oldId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Old");
                var file = api.SendFileSingleChunk(cloud.WriteLocalFile("notes.txt", Encoding.UTF8.GetBytes("notes")), "notes.txt", oldId, (d, t) => { }, null, CancellationToken.None);

                Assert.True(api.MoveFile(file.Id, archiveId));
                Assert.Equal(new[] { file.Id }, api.GetDirectory(archiveId, false, false).Skip(1).Select(e => e.ID));
                Assert.Empty(api.GetDirectory(oldId, false, false).Skip(1));

                Assert.True(api.DeleteFolder(archiveId, false));
                Assert.Equal(new[] { oldId }, api.GetDirectory(cloud.HomeFolderId, false, false).Skip(1).Select(e => e.ID));
                Assert.Null(api.GetItemInfoByID(file.Id));
            }
        }

        [Fact]
        public void ACancelledUploadReportsCancellationAndLeavesNoFile()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                // The token is cancelled before the call starts.
                var result = api.SendFileThreaded(cloud.WriteLocalFile("big.bin", Large), "big.bin", cloud.HomeFolderId, (d, t) => { }, null, new CancellationToken(true));

                Assert.True(result.Error);
                // The error code is reported as an int.
                Assert.Equal((int)Obrotro.MeldaRix.ApiV3.ApiErrorCode.CancellationRequested, result.ErrorCode);
                // The cancelled upload leaves the home folder empty.
                Assert.Empty(api.GetDirectory(cloud.HomeFolderId, false, false).Skip(1));
            }
        }

        [Fact]
        public void TheAccountEnablesSyncAndFileVersions()
        {
            using (var cloud = new SignedInCloud())
            {
                var capabilities = cloud.Api().ExecuteCall(new SyncCapabilitiesGetCall());
                Assert.True(capabilities.Value.EnableSync);
                Assert.True(cloud.Wrapper().GetFolderVersionSupport(cloud.HomeFolderId));
            }
        }
    }
}

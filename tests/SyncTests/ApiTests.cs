using System.Linq;
using System.Text;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Xunit;

namespace SyncTests
{
    public class ApiTests
    {
        [Fact]
        public void ItemsAreFoundByIdAndPathListedAndRenamed()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                var folderId = api.CreateFolderIfNecessary(cloud.HomeFolderId, "Reports");
                var upload = api.SendFileSingleChunk(cloud.WriteLocalFile("q1.txt", Encoding.UTF8.GetBytes("first quarter")), "q1.txt", folderId, (done, total) => { }, null, default);

                var byId = api.GetItemInfo(folderId);
                Assert.Equal("Folder", byId.Type);
                Assert.Equal("Reports", byId.FileName);
                Assert.Equal(folderId, api.GetItemInfo(@"\Personal Folders\Reports").ID);
                var file = api.GetItemInfoByID(upload.Id);
                Assert.Equal(folderId, file.ParentID);
                // "first quarter" is 13 ASCII characters, so its UTF-8 form is 13 bytes.
                Assert.Equal(13, file.SizeBytes);

                var listing = api.GetDirectory(folderId, false, false);
                // The listing starts with the folder itself, followed by its child.
                Assert.Equal(new[] { folderId, upload.Id }, listing.Select(e => e.ID));
                // With the third flag set, at most one entry comes back.
                Assert.Empty(api.GetDirectory(folderId, false, true).Skip(1));

                Assert.Equal("q1-final.txt", api.RenameFile(upload.Id, null, "q1-final.txt"));
                Assert.Equal("q1-final.txt", api.GetItemInfo(@"\Personal Folders\Reports\q1-final.txt").FileName);
                Assert.True(api.Success);
            }
        }

        [Fact]
        public void AMissingItemIsNotFound()
        {
            using (var cloud = new SignedInCloud())
            {
                var api = cloud.Wrapper();
                // This is a well-formed ID that no item has. The wrapper returns null and records
                // the error in Success and ErrorCode instead of throwing.
                Assert.Null(api.GetItemInfoByID("fo00000000-0000-0000-0000-000000000000".Substring(0, 36)));
                Assert.False(api.Success);
                Assert.Equal(ApiErrorCode.notfound.ToString(), api.ErrorCode);

                // A raw call reports the error on the response, not through the wrapper's Success.
                var response = cloud.Api().ExecuteCall(new ItemGetCall { Path = "/No such folder" });
                Assert.Equal(ApiErrorCode.notfound, response.Error.Code);
            }
        }
    }
}

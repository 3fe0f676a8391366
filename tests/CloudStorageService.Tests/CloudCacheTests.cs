using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Stubs;
using Xunit;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// CloudCache and CloudEntryReplaceList over a Google Drive folder, through the stubs.
    /// </summary>
    public class CloudCacheTests
    {
        readonly StubServer _server = StubServer.Start();

        static async Task<ICloudFolder> NewFolder()
        {
            var service = CloudServiceFactory.GoogleDrive(new StubAuthHandler());
            await service.Login();
            var root = await service.GetKnownFolder(KnownFolderKey.Root);
            return await root.CreateFolder("cache-" + Guid.NewGuid().ToString("N"));
        }

        static Task<ICloudFile> Upload(ICloudFolder folder, string name)
        {
            return folder.Upload(name, new MemoryStream(Encoding.UTF8.GetBytes(name)), CancellationToken.None, null, null);
        }

        [Fact]
        public async Task FindListsOnceThenAnswersFromTheCache()
        {
            var folder = await NewFolder();
            var a = await Upload(folder, "a.txt");
            var cache = new CloudCache();

            var found = await cache.Find(folder, "A.TXT", true);
            Assert.Equal(a.Id, Assert.Single(found).Id);

            // Added on the server after the folder was cached: not seen until added to the cache.
            var b = await Upload(folder, "b.txt");
            Assert.Empty(await cache.Find(folder, "b.txt"));
            Assert.True(cache.AddEntry(b, folder));
            Assert.False(cache.AddEntry(b, folder));
            Assert.Equal(b.Id, Assert.Single(await cache.Find(folder, "b.txt")).Id);

            Assert.True(cache.RemoveEntry(found[0], folder));
            Assert.Empty(await cache.Find(folder, "a.txt"));
        }
    }
}

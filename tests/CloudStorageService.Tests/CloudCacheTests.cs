using System.Threading.Tasks;
using CloudStorageService.Stubs;
using Xunit;
using static CloudStorageService.Tests.StoreJobs;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// CloudCache over a Google Drive folder, through the stubs.
    /// </summary>
    public class CloudCacheTests
    {
        readonly StubServer _server = StubServer.Start();

        [Fact]
        public async Task FindListsOnceThenAnswersFromTheCache()
        {
            var service = CloudServiceFactory.GoogleDrive(new StubAuthHandler());
            await service.Login();
            var folder = await NewFolder(service);
            var a = await Upload(folder, "a.txt", "a.txt");
            var sub = await folder.CreateFolder("sub");
            var cache = new CloudCache();

            var found = await cache.Find(folder, "A.TXT", true);
            Assert.Equal(a.Id, Assert.Single(found).Id);

            // Added on the server after the folder was cached: not seen until added to the cache.
            var b = await Upload(folder, "b.txt", "b.txt");
            Assert.Empty(await cache.Find(folder, "b.txt"));
            Assert.True(cache.AddEntry(b, folder));
            Assert.False(cache.AddEntry(b, folder));
            Assert.Equal(b.Id, Assert.Single(await cache.Find(folder, "b.txt")).Id);

            Assert.True(cache.RemoveEntry(found[0], folder));
            Assert.Empty(await cache.Find(folder, "a.txt"));

            // A cached folder goes with its cached children.
            var c = await Upload(sub, "c.txt", "c");
            Assert.Single(await cache.Find(sub, "c.txt", true));
            Assert.True(cache.RemoveEntry(sub, folder));
            Assert.False(cache.AddEntry(c, sub));
        }
    }
}

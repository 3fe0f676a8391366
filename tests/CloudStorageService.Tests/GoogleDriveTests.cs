/*
 * Drives the Google Drive client made by CloudServiceFactory through a signed-in stub session and
 * checks each file job by its visible result. Each test signs in with its own StubAuthHandler and
 * usually works inside a fresh uniquely named folder from StoreJobs.NewFolder. Results are
 * compared through sorted name lists, downloaded text and thrown exception types. Two tests first
 * seed entries on the stub server: trashed and shared items, and a hosted document.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Stubs;
using Xunit;
using static CloudStorageService.Tests.StoreJobs;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// The jobs on Google Drive, through CloudServiceFactory and the stubs.
    /// </summary>
    public class GoogleDriveTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this initializer runs once
        /// per test; the seeding calls reach the server through this field.
        /// </summary>
        readonly StubServer _server = StubServer.Start();

        /// <summary>
        /// Each call gets a new StubAuthHandler, so one test's sign-in does not share a handler
        /// with another test.
        /// </summary>
        static async Task<ICloudService> SignIn()
        {
            var service = CloudServiceFactory.GoogleDrive(new StubAuthHandler());
            await service.Login();
            return service;
        }

        [Fact]
        public async Task AccountQuotaAndFlags()
        {
            var service = await SignIn();
            var account = await service.GetAccountInfo();
            // The three account fields are compared as one array, so a failure shows all of them
            // together.
            Assert.Equal(new[] { "Stub User", "user@example.com", "stub-user" }, new[] { account.userName, account.email, account.userId });

            var before = await service.GetQuota();
            await Upload(await NewFolder(service), "q.txt", "12345");
            var after = await service.GetQuota();
            // The upload is "12345", which is five UTF-8 bytes, so the used figure must grow by
            // exactly 5.
            Assert.Equal(before.used + 5, after.used);
            // Available must equal total minus used; for example, a total of 100 and used of 5
            // gives 95.
            Assert.Equal(after.total - after.used, after.available);

            Assert.True(await service.GetMaxUploadSize() > 0);
            Assert.True(service.GetCapability(CloudCapability.FindFile));
            // The flag set must equal exactly Share | Trash, even though Root is still reached
            // through GetKnownFolder in NewFolder.
            Assert.Equal(KnownFolderKey.Share | KnownFolderKey.Trash, service.SupportedFolders);
            Assert.True(service.SupportGetTrashedItems);
            Assert.False(service.IsEmptyTrashSupport);
            // Emptying the trash is reported as unsupported by both the flag and the thrown
            // exception.
            await Assert.ThrowsAsync<NotSupportedException>(() => service.EmptyTrash());
        }

        [Fact]
        public async Task CreateUploadListAndDownload()
        {
            var service = await SignIn();
            var folder = await NewFolder(service);
            var empty = await folder.CreateFile("empty.txt", CancellationToken.None);
            // A file made by CreateFile starts at size 0 before any upload.
            Assert.Equal(0, empty.FileSize);
            await folder.CreateFolder("sub");
            var file = await Upload(folder, "data.txt", "0123456789");
            // Names returns a sorted list, so the order here does not depend on creation order.
            Assert.Equal(new[] { "data.txt", "empty.txt", "sub" }, await Names(folder));

            Assert.Equal("0123456789", await Download(file));
            // Offset 3 and size 4 within "0123456789" select the characters at indexes 3 to 6,
            // which gives "3456".
            Assert.Equal("3456", await Download(file, 3, 4));

            // Upload to an existing file replaces its content.
            await empty.Upload(new MemoryStream(Encoding.UTF8.GetBytes("filled")), CancellationToken.None, null, null);
            // The size is read after Load, so it reflects the server's copy: "filled" is 6 bytes.
            await empty.Load();
            Assert.Equal(6, empty.FileSize);
            Assert.Equal("filled", await Download(empty));
        }

        [Fact]
        public async Task RenameMoveCopyDelete()
        {
            var service = await SignIn();
            var a = await NewFolder(service);
            var b = await a.CreateFolder("b");
            // Rename's result is cast to ICloudFile so the file-only Copy, Move and Download calls
            // below can use it.
            var file = (ICloudFile)await (await Upload(a, "f.txt", "body")).Rename("g.txt");
            Assert.Equal("g.txt", file.Name);

            var copy = await file.Copy(b, "h.txt");
            Assert.Equal("h.txt", copy.Name);
            Assert.Equal("body", await Download((ICloudFile)copy));

            // Move with a new name takes the file out of a, so a keeps only folder b, and b now
            // holds both h.txt and i.txt.
            var moved = await file.Move(b, "i.txt");
            Assert.Equal(new[] { "b" }, await Names(a));
            Assert.Equal(new[] { "h.txt", "i.txt" }, await Names(b));

            await moved.Delete();
            Assert.Equal(new[] { "h.txt" }, await Names(b));
            // A second Delete of the same entry throws CloudFileNotFoundException instead of
            // succeeding quietly.
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => moved.Delete());

            // Names holding " and \ reach the server as valid JSON.
            await (await a.CreateFolder("Q4 \"final\" \\ v2")).Rename("Q5 \\ \"draft\"");
            // The exact name comes back from the listing, quote and backslash included.
            Assert.Equal(new[] { "b", "Q5 \\ \"draft\"" }, await Names(a));

            // The capability check is false for the combined MoveToRecycleBin and Restore flags.
            Assert.False(copy.GetCapability(EntryCapability.MoveToRecycleBin | EntryCapability.Restore));
            await Assert.ThrowsAsync<NotSupportedException>(() => copy.MoveToRecycleBin(IntPtr.Zero));
        }

        [Fact]
        public async Task ShareLinkOpensTheFile()
        {
            var service = await SignIn();
            var file = await Upload(await NewFolder(service), "s.txt", "shared text");
            // Both the unshared request and the shared-link comparison use the same link, built
            // from the uploaded file's Id.
            var link = new Uri("https://docs.google.com/open?id=" + file.Id);
            // Before sharing, a plain request to the link fails, and the WebException carries the
            // 404 response.
            var unshared = Assert.Throws<WebException>(() => WebRequest.Create(link).GetResponse());
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)unshared.Response).StatusCode);

            // GetSharedLink must return exactly the link built above, after which the same request
            // returns the file's text.
            Assert.Equal(link, await file.GetSharedLink());
            using (var reader = new StreamReader(WebRequest.Create(link).GetResponse().GetResponseStream()))
                Assert.Equal("shared text", reader.ReadToEnd());
        }

        [Fact]
        public async Task FindPathAndParents()
        {
            var service = await SignIn();
            var top = await NewFolder(service);
            var sub = await top.CreateFolder("sub");
            await Upload(sub, "O'Neil & co.txt", "x");
            // Full paths begin with the root's display name, "My Drive", which the path given to
            // GetEntryByPath leaves out.
            var path = new[] { "My Drive", top.Name, "sub", "O'Neil & co.txt" };

            // A new file knows its folder without a Load.
            var fresh = await sub.CreateFile("fresh.txt", CancellationToken.None);
            Assert.Equal(new[] { "My Drive", top.Name, "sub", "fresh.txt" }, await fresh.GetFullPath());

            // Find matches by name inside top, so "sub" gives one hit and an unknown name gives
            // none.
            Assert.Single(await top.Find("sub"));
            Assert.Empty(await top.Find("nothing"));
            // The path starts with "/" and is resolved from the root, and the name's apostrophe
            // and ampersand must survive the lookup.
            var entry = await service.GetEntryByPath("/" + top.Name + "/sub/O'Neil & co.txt");
            Assert.Equal(path, await entry.GetFullPath());

            // An entry built from an id learns its parents by loading.
            var byId = service.GetFileById(entry.Id, entry.Name);
            await byId.LoadWithAllParent();
            // After LoadWithAllParent, the Parent chain reaches three levels up, to the root.
            Assert.Equal(new[] { "sub", top.Name, "My Drive" }, new[] { byId.Parent.Name, byId.Parent.Parent.Name, byId.Parent.Parent.Parent.Name });
            // The entry built only from its Id and name downloads without an explicit Load.
            Assert.Equal("x", await Download(byId));

            var unloaded = service.GetFileById(entry.Id, entry.Name);
            // Move on an entry that was never loaded still places it in top, next to sub.
            await unloaded.Move(top);
            Assert.Equal(new[] { "O'Neil & co.txt", "sub" }, await Names(top));
        }

        [Fact]
        public async Task ShareAndTrashViews()
        {
            var service = await SignIn();
            // The Guid suffixes keep these names distinct from every other entry listed below.
            string trashed = "Old draft " + Guid.NewGuid() + ".txt", shared = "Shared plan " + Guid.NewGuid() + ".txt";
            _server.GoogleDrive.AddTrashedAndShared(trashed, shared);
            // Assert.Single with a predicate returns the one trashed item whose name matches, and
            // its Id is used further down.
            var draft = Assert.Single(await service.GetTrashedItems(), e => e.Name == trashed);
            // The trashed item is absent from the root listing and from the Share listing, while
            // the shared item does appear under Share.
            Assert.DoesNotContain(trashed, await Names(await service.GetKnownFolder(KnownFolderKey.Root)));
            Assert.Contains(shared, await Names(await service.GetKnownFolder(KnownFolderKey.Share)));
            Assert.DoesNotContain(trashed, await Names(await service.GetKnownFolder(KnownFolderKey.Share)));

            // A trashed entry does not load.
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(draft.Id, null).Load());
        }

        [Fact]
        public async Task HostedDocumentKeepsItsExportExtension()
        {
            var service = await SignIn();
            var folder = await NewFolder(service);
            // A hosted document is seeded straight into the test folder with "exported" as its
            // bytes.
            _server.GoogleDrive.AddHostedDocument("Plan Q3", Encoding.UTF8.GetBytes("exported"), folder.Id);
            var document = (ICloudFile)Assert.Single(await folder.List());
            // The listed name carries ".doc" after the document's title.
            Assert.Equal("Plan Q3.doc", document.Name);
            Assert.Equal("exported", await Download(document));

            // Loading again keeps the ".doc" name rather than dropping it.
            await document.Load();
            Assert.Equal("Plan Q3.doc", document.Name);
        }

        [Fact]
        public async Task MissingEntries()
        {
            var service = await SignIn();
            // Loading an Id the server does not know throws CloudFileNotFoundException.
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById("no-such-id", "x").Load());

            var gone = await NewFolder(service);
            await gone.Delete();
            // Find on a deleted folder yields an empty result instead of throwing.
            Assert.Empty(await gone.Find("anything"));
        }
    }
}

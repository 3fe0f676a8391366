/*
 * Runs the Dropbox service from CloudServiceFactory against the process-wide stub server. This
 * covers sign-in through StubAuthHandler, account data, listing, upload and download, rename,
 * move, copy and delete, sharing, path lookup, unsupported trash features and the mapping of error
 * replies to exceptions. Most tests sign in afresh and work inside a new folder from
 * StoreJobs.NewFolder, so files left by other tests do not show up in their listings. Because the
 * stub and its counters live for the whole process, the NotModified and Requests counters are read
 * before an action and compared afterwards rather than against fixed values.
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
    /// The jobs on Dropbox through CloudServiceFactory, its OAuth 1 sign-in and the stubs.
    /// </summary>
    public class DropboxTests
    {
        /// <summary>
        /// Start returns the one running instance, so each test class instance shares the same stub
        /// state and counters.
        /// </summary>
        readonly StubServer _server = StubServer.Start();

        static async Task<ICloudService> SignIn()
        {
            var service = CloudServiceFactory.Dropbox(new StubAuthHandler(), "en", "en");
            await service.Login();
            return service;
        }

        [Fact]
        public async Task SignInThenFromKeptTokenThenSignOutAndDenied()
        {
            // The first Login opens exactly one sign-in window and leaves a refresh token in the
            // handler. A second service on the same handler must then sign in from that token
            // without opening another window.
            var handler = new StubAuthHandler();
            await CloudServiceFactory.Dropbox(handler, "en", "en").Login();
            Assert.Equal(1, handler.WindowCount);
            Assert.False(handler.SecureRefreshToken.IsEmpty);

            var again = CloudServiceFactory.Dropbox(handler, "en", "en");
            await again.Login();
            Assert.Equal(1, handler.WindowCount);
            Assert.Equal("Stub User", (await again.GetAccountInfo()).userName);

            // Logout must clear both token forms in the handler. After that, the stub refuses the
            // old session with 401, which surfaces as a WebException.
            await again.Logout();
            Assert.Null(handler.RefreshToken);
            Assert.Null(handler.SecureRefreshToken);
            var refused = await Assert.ThrowsAsync<WebException>(() => again.GetQuota());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);

            var denied = new StubAuthHandler();
            // The stub refuses the next authorisation only. ThrowsAnyAsync also accepts subclasses
            // of OperationCanceledException, and the refused login must still have shown one
            // window and kept no token.
            _server.SignIn.DenyNextAuthorize = true;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CloudServiceFactory.Dropbox(denied, "en", "en").Login());
            Assert.Equal(1, denied.WindowCount);
            Assert.Null(denied.RefreshToken);
        }

        [Fact]
        public async Task AccountQuotaMaxUploadSizeAndCapability()
        {
            var service = await SignIn();
            Assert.Equal("Stub User", (await service.GetAccountInfo()).userName);
            var before = await service.GetQuota();
            await Upload(await NewFolder(service), "q.txt", "0123456789");
            var quota = await service.GetQuota();
            Assert.True(quota.total > 0);
            // Available space must drop by exactly the ten uploaded bytes, as measured against a
            // reading taken in the same test, since earlier tests have used space too.
            Assert.Equal(before.available - 10, quota.available);
            Assert.Equal(150L * 1024 * 1024, await service.GetMaxUploadSize());
            Assert.True(service.GetCapability(CloudCapability.IgnoreCase));
            // A combined mask of NoQuota and NoAuthorize reports false here.
            Assert.False(service.GetCapability(CloudCapability.NoQuota | CloudCapability.NoAuthorize));
        }

        [Fact]
        public async Task KnownFolderListLoadAndEntriesById()
        {
            var service = await SignIn();
            // Root is the only known folder, and the stub names it "Dropbox".
            Assert.Equal(KnownFolderKey.Root, service.SupportedFolders);
            var root = await service.GetKnownFolder(KnownFolderKey.Root);
            Assert.Equal("Dropbox", root.Name);
            var folder = await NewFolder(service);
            var file = await Upload(folder, "a.txt", "hello");
            Assert.Contains(folder.Name, await Names(root));

            var listed = Assert.Single(await folder.List());
            Assert.Equal("a.txt", listed.Name);
            Assert.Equal(5, Assert.IsAssignableFrom<ICloudFile>(listed).FileSize);

            // An entry built from an id and name starts unloaded, and Load fills in its size. A
            // folder built the same way can be listed without loading it first.
            var byId = service.GetFileById(file.Id, file.Name);
            Assert.False(byId.Loaded);
            await byId.Load();
            Assert.True(byId.Loaded);
            Assert.Equal(5, byId.FileSize);
            Assert.Equal(new[] { "a.txt" }, await Names(service.GetFolderById(folder.Id, folder.Name)));
        }

        [Fact]
        public async Task CreateFolderAndEmptyFile()
        {
            var folder = await NewFolder(await SignIn());
            var sub = await folder.CreateFolder("sub");
            Assert.Equal("sub", sub.Name);
            Assert.True(sub.Loaded);
            // CreateFile makes an empty file, so its size is 0 without any upload.
            var empty = await folder.CreateFile("empty.txt", CancellationToken.None);
            Assert.Equal("empty.txt", empty.Name);
            Assert.Equal(0, empty.FileSize);
            Assert.Equal(new[] { "empty.txt", "sub" }, await Names(folder));
        }

        [Fact]
        public async Task UploadToFolderByNameAndToExistingFile()
        {
            var folder = await NewFolder(await SignIn());
            var file = await Upload(folder, "u.txt", "first");
            Assert.Equal(5, file.FileSize);
            // Uploading onto an existing file replaces its content (5 bytes become 7) and adds no
            // second entry to the folder.
            var again = await file.Upload(new MemoryStream(Encoding.UTF8.GetBytes("second!")), CancellationToken.None, null, null);
            Assert.Equal(7, again.FileSize);
            Assert.Equal("second!", await Download(again));
            Assert.Single(await folder.List());
        }

        [Fact]
        public async Task DownloadWholeRangeAndWithCloudSync()
        {
            var file = await Upload(await NewFolder(await SignIn()), "d.txt", "0123456789");
            Assert.Equal("0123456789", await Download(file));
            // Offset 3 with length 3 reads "345" from "0123456789".
            Assert.Equal("345", await Download(file, 3, 3));
            // Dropbox keeps no local cache, so cloudSync reads from the server.
            Assert.Equal("0123456789", await Download(file, cloudSync: true));
        }

        [Fact]
        public async Task RenameMoveCopyDelete()
        {
            var folder = await NewFolder(await SignIn());
            var sub = await folder.CreateFolder("sub");
            var file = await Upload(folder, "a.txt", "abc");

            // Renaming returns a new entry, and the old entry then fails to load.
            var renamed = await file.Rename("b.txt");
            Assert.Equal("b.txt", renamed.Name);
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => file.Load());
            var moved = await renamed.Move(sub);
            Assert.Equal(sub.Id, moved.Parent.Id);
            var copied = await moved.Copy(folder);
            Assert.Equal("b.txt", copied.Name);
            // Traces the chain of copies and moves. Copy keeps the name unless one is given, and
            // Move can rename on the way. Afterwards the folder holds the first copy and sub,
            // while sub holds the moved b.txt and d.txt, which came from c.txt.
            var copiedAs = await moved.Copy(folder, "c.txt");
            var movedAs = await copiedAs.Move(sub, "d.txt");
            Assert.Equal(new[] { "b.txt", "sub" }, await Names(folder));
            Assert.Equal(new[] { "b.txt", "d.txt" }, await Names(sub));
            Assert.Equal("abc", await Download((ICloudFile)movedAs));

            // Deleting the moved b.txt leaves only d.txt in sub.
            await moved.Delete();
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => moved.Load());
            Assert.Equal(new[] { "d.txt" }, await Names(sub));
        }

        [Fact]
        public async Task ShareLink()
        {
            var file = await Upload(await NewFolder(await SignIn()), "s.txt", "x");
            var link = await file.GetSharedLink();
            Assert.Equal("www.dropbox.com", link.Host);
            Assert.EndsWith("/s.txt", link.AbsolutePath);
        }

        [Fact]
        public async Task FindEntryByPathFullPathAndLoadWithAllParents()
        {
            var service = await SignIn();
            var folder = await NewFolder(service);
            var sub = await folder.CreateFolder("Sub");
            var file = await Upload(sub, "f.txt", "x");

            // Find matches "SUB" to "Sub" ignoring case. The path lookup is case-exact here, and
            // GetFullPath starts with the root's name.
            Assert.Equal(sub.Id, Assert.Single(await folder.Find("SUB")).Id);
            var byPath = await service.GetEntryByPath("/" + folder.Name + "/Sub/f.txt");
            Assert.Equal(file.Id, byPath.Id);
            Assert.Equal(new[] { "Dropbox", folder.Name, "Sub", "f.txt" }, await byPath.GetFullPath());

            var byId = service.GetFileById(file.Id, file.Name);
            // LoadWithAllParent must load an entry that was built only from its id and name.
            await byId.LoadWithAllParent();
            Assert.True(byId.Loaded);
            Assert.Equal(1, byId.FileSize);
        }

        [Fact]
        public async Task TrashIsUnsupported()
        {
            var service = await SignIn();
            Assert.False(service.IsEmptyTrashSupport);
            Assert.False(service.SupportGetTrashedItems);
            await Assert.ThrowsAsync<NotSupportedException>(() => service.EmptyTrash());
            await Assert.ThrowsAsync<NotSupportedException>(() => service.GetTrashedItems());

            var file = await Upload(await NewFolder(service), "t.txt", "x");
            // Delete is supported, but the combined MoveToRecycleBin and Restore mask reports
            // false, and all three trash calls throw NotSupportedException.
            Assert.True(file.GetCapability(EntryCapability.Delete));
            Assert.False(file.GetCapability(EntryCapability.MoveToRecycleBin | EntryCapability.Restore));
            await Assert.ThrowsAsync<NotSupportedException>(() => file.MoveToRecycleBin(IntPtr.Zero));
            await Assert.ThrowsAsync<NotSupportedException>(() => file.Restore());
            await Assert.ThrowsAsync<NotSupportedException>(() => file.TrashDelete());
        }

        [Fact]
        public async Task LoadAnsweredNotModifiedKeepsTheEntry()
        {
            var folder = await NewFolder(await SignIn());
            await Upload(folder, "n.txt", "x");
            await folder.Load();
            var modified = folder.ModifiedDate;
            // The second Load on an unchanged folder must be answered as not modified, so the
            // counter rises by one while the entry stays loaded with the same ModifiedDate.
            int notModified = _server.Dropbox.NotModified;

            await folder.Load();
            Assert.Equal(notModified + 1, _server.Dropbox.NotModified);
            Assert.True(folder.Loaded);
            Assert.Equal(modified, folder.ModifiedDate);

            // Once the contents change, the hash no longer matches and the reply is full.
            await Upload(folder, "m.txt", "x");
            await folder.Load();
            Assert.Equal(notModified + 1, _server.Dropbox.NotModified);
        }

        [Fact]
        public async Task ErrorBodiesMapToCloudExceptions()
        {
            var folder = await NewFolder(await SignIn());
            var sub = await folder.CreateFolder("sub");
            var file = await Upload(folder, "a.txt", "x");
            await Upload(folder, "b.txt", "x");

            // Each server error maps to its own exception: a duplicate name on create or rename, a
            // ':' in a name, a 256-character name, and a folder that was already deleted.
            await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => folder.CreateFolder("sub"));
            await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => file.Rename("b.txt"));
            await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => folder.CreateFolder("a:b"));
            await Assert.ThrowsAsync<CloudNameTooLongException>(() => file.Rename(new string('n', 256)));
            await sub.Delete();
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => sub.Rename("other"));
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => sub.Delete());
        }

        [Theory]
        [InlineData("")]
        [InlineData("ends with space ")]
        public async Task RenameToAnEmptyOrSpaceEndedNameIsRefusedBeforeAnyRequest(string name)
        {
            var file = await Upload(await NewFolder(await SignIn()), "r.txt", "x");
            // An empty name, or one ending in a space, must be refused without reaching the stub,
            // so the Requests counter stays where it was.
            int requests = _server.Dropbox.Requests;
            await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => file.Rename(name));
            Assert.Equal(requests, _server.Dropbox.Requests);
        }
    }
}

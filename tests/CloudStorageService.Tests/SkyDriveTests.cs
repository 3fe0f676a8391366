/*
 * Runs the SkyDrive client from CloudServiceFactory against the stub server and checks each store
 * job by its visible result. Each test signs in with its own StubAuthHandler and mostly works in a
 * fresh folder from StoreJobs.NewFolder. The checks cover quota, known folders, entries built from
 * Ids and loaded later, uploads, ranged downloads, rename, move, copy, delete, share links, path
 * lookups, unsupported trash calls, and how server error bodies map to cloud exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Stubs;
using Xunit;
using static CloudStorageService.Tests.StoreJobs;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// The jobs on SkyDrive, through CloudServiceFactory and the stubs.
    /// </summary>
    public class SkyDriveTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts its own StubServer here.
        /// </summary>
        readonly StubServer _server = StubServer.Start();

        static async Task<ICloudService> SignIn()
        {
            var service = CloudServiceFactory.SkyDrive(new StubAuthHandler());
            await service.Login();
            return service;
        }

        [Fact]
        public async Task AccountQuotaAndCapabilities()
        {
            var service = await SignIn();
            Assert.Equal("stub.user@live.example", (await service.GetAccountInfo()).email);
            var before = await service.GetQuota();
            await Upload(await NewFolder(service), "q.bin", "12345");
            var after = await service.GetQuota();
            // On SkyDrive the check is on available space: the total stays fixed and five uploaded
            // bytes take 5 off available.
            Assert.Equal(before.total, after.total);
            Assert.Equal(before.available - 5, after.available);
            // The limit is 100 MiB, which is 104,857,600 bytes.
            Assert.Equal(100L * 1024 * 1024, await service.GetMaxUploadSize());
            // The parameterless GetCapability must return exactly IgnoreCase, with no other flags.
            Assert.Equal(CloudCapability.IgnoreCase, service.GetCapability());
        }

        [Fact]
        public async Task KnownFoldersListAndEntriesById()
        {
            var service = await SignIn();
            var root = await service.GetKnownFolder(KnownFolderKey.Root);
            // The root has no parent.
            Assert.Null(root.Parent);
            // Each listed key must have its bit in SupportedFolders and must resolve to a folder
            // with an Id.
            foreach (var key in new[] { KnownFolderKey.MyDocuments, KnownFolderKey.MyPhotos, KnownFolderKey.PublicDocuments, KnownFolderKey.CameraRoll, KnownFolderKey.Share })
            {
                Assert.True((service.SupportedFolders & key) != 0);
                Assert.NotNull((await service.GetKnownFolder(key)).Id);
            }
            var documents = await service.GetKnownFolder(KnownFolderKey.MyDocuments);
            // MyDocuments sits directly under the root, and the root listing includes it.
            Assert.Equal(root.Id, documents.Parent.Id);
            Assert.Contains(documents.Id, (await root.List()).Select(e => e.Id));

            var folder = await NewFolder(service);
            var uploaded = await Upload(folder, "a.txt", "abc");
            // An entry built from an Id starts unloaded; Load fills in its name, its size (3 bytes
            // for "abc") and a real modified date.
            var file = service.GetFileById(uploaded.Id, "a.txt");
            Assert.False(file.Loaded);
            await file.Load();
            Assert.Equal("a.txt", file.Name);
            Assert.Equal(3, file.FileSize);
            Assert.True(file.ModifiedDate > DateTime.MinValue);
            // A folder built only from its Id can be listed without loading it first.
            var byId = service.GetFolderById(folder.Id, folder.Name);
            Assert.Equal(new[] { "a.txt" }, await Names(byId));
        }

        [Fact]
        public async Task CreateFolderAndEmptyFile()
        {
            var folder = await NewFolder(await SignIn());
            var sub = await folder.CreateFolder("sub");
            var empty = await folder.CreateFile("empty.txt", CancellationToken.None);
            // The size is checked only after Load, and it must be 0 for a file made by CreateFile.
            await empty.Load();
            Assert.Equal(0, empty.FileSize);
            // The new subfolder's Parent is set at creation, so no Load is needed to read it.
            Assert.Equal(folder.Id, sub.Parent.Id);
            Assert.Equal(new[] { "empty.txt", "sub" }, await Names(folder));
            Assert.True(sub.GetCapability(EntryCapability.NewFolder));
        }

        [Fact]
        public async Task UploadByNameAndToAnExistingFile()
        {
            var folder = await NewFolder(await SignIn());
            // '%' and '#' reach the service escaped once.
            var file = await Upload(folder, "50% #1.txt", "first");
            // After Load the name reads back unchanged and the size is 5 bytes for "first".
            await file.Load();
            Assert.Equal("50% #1.txt", file.Name);
            Assert.Equal(5, file.FileSize);

            // Uploading to an existing file keeps its Id and replaces the content: "second!" is 7
            // bytes.
            var again = await file.Upload(new MemoryStream(Encoding.UTF8.GetBytes("second!")), CancellationToken.None, null, null);
            Assert.Equal(file.Id, again.Id);
            await again.Load();
            Assert.Equal(7, again.FileSize);
            Assert.Equal("second!", await Download(again));
        }

        [Fact]
        public async Task DownloadWholeAndRange()
        {
            var folder = await NewFolder(await SignIn());
            var file = await Upload(folder, "d.txt", "0123456789");
            Assert.Equal("0123456789", await Download(file));
            Assert.Equal("3456", await Download(file, 3, 4));
            // SkyDrive keeps no local cache, so the server answers.
            var output = new MemoryStream();
            // Passing true for the last argument still returns all 10 bytes from the server.
            await file.Download(output, CancellationToken.None, null, 0, -1, true);
            Assert.Equal(10, output.Length);
        }

        [Fact]
        public async Task RenameMoveCopyDelete()
        {
            var service = await SignIn();
            var a = await NewFolder(service);
            var b = await a.CreateFolder("b");
            var file = await Upload(a, "f.txt", "data");

            var renamed = await file.Rename("g.txt");
            Assert.Equal("g.txt", renamed.Name);
            var copyRenamed = await renamed.Copy(b, "h.txt");
            // Move keeps the Id, while Copy to a without a new name creates a new Id under the
            // same name, i.txt.
            var moved = await renamed.Move(b, "i.txt");
            Assert.Equal(renamed.Id, moved.Id);
            var copy = await moved.Copy(a);
            Assert.NotEqual(moved.Id, copy.Id);
            // a ends up holding b and the copy i.txt, and b holds h.txt and the moved i.txt.
            Assert.Equal(new[] { "b", "i.txt" }, await Names(a));
            Assert.Equal(new[] { "h.txt", "i.txt" }, await Names(b));
            Assert.Equal("data", await Download((ICloudFile)copyRenamed));

            await moved.Delete();
            // After the delete, loading the moved entry throws CloudFileNotFoundException.
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => moved.Load());
            // Deleting folder a also removes the copy inside it, so loading that copy throws.
            await a.Delete();
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => copy.Load());
        }

        [Fact]
        public async Task ShareLink()
        {
            var service = await SignIn();
            var file = await Upload(await NewFolder(service), "s.txt", "x");
            var link = await file.GetSharedLink();
            // The returned link's host and path are checked, the path must contain the file's Id,
            // and the file then appears in the Share known folder.
            Assert.Equal("apis.live.net", link.Host);
            Assert.Contains(file.Id, link.AbsolutePath);
            var shared = await service.GetKnownFolder(KnownFolderKey.Share);
            Assert.Contains(file.Id, (await shared.List()).Select(e => e.Id));
        }

        [Fact]
        public async Task FindPathFullPathAndParents()
        {
            var service = await SignIn();
            var top = await NewFolder(service);
            var inner = await top.CreateFolder("Inner");
            var file = await Upload(inner, "deep.txt", "x");

            // Find ignores case, so "inner" finds the folder "Inner".
            Assert.Equal(inner.Id, (await top.Find("inner")).Single().Id);
            // The lookup path is resolved from the root and leaves out the root's name, while
            // GetFullPath starts with "SkyDrive".
            var byPath = await service.GetEntryByPath("/" + top.Name + "/Inner/deep.txt");
            Assert.Equal(file.Id, byPath.Id);
            Assert.Equal(new[] { "SkyDrive", top.Name, "Inner", "deep.txt" }, await service.GetFileById(file.Id, null).GetFullPath());

            var unloaded = service.GetFileById(file.Id, null);
            // LoadWithAllParent marks the entry loaded and sets its Parent to the folder it lives
            // in.
            await unloaded.LoadWithAllParent();
            Assert.True(unloaded.Loaded);
            Assert.Equal(inner.Id, unloaded.Parent.Id);
        }

        [Fact]
        public async Task TrashIsUnsupported()
        {
            var service = await SignIn();
            var folder = await NewFolder(service);
            // Trash support is off in both flags and in the folder's capabilities, and every trash
            // call throws NotSupportedException.
            Assert.False(service.IsEmptyTrashSupport);
            Assert.False(service.SupportGetTrashedItems);
            Assert.False(folder.GetCapability(EntryCapability.MoveToRecycleBin | EntryCapability.Restore));
            await Assert.ThrowsAsync<NotSupportedException>(() => service.EmptyTrash());
            await Assert.ThrowsAsync<NotSupportedException>(() => service.GetTrashedItems());
            await Assert.ThrowsAsync<NotSupportedException>(() => folder.MoveToRecycleBin(IntPtr.Zero));
            await Assert.ThrowsAsync<NotSupportedException>(() => folder.Restore());
            await Assert.ThrowsAsync<NotSupportedException>(() => folder.TrashDelete());
        }

        [Fact]
        public async Task ErrorBodiesMapToCloudExceptions()
        {
            var service = await SignIn();
            var folder = await NewFolder(service);
            await folder.CreateFolder("taken");
            var other = await folder.CreateFolder("other");

            // Names clash regardless of case, so "TAKEN" collides with "taken", both on create and
            // on rename.
            await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => folder.CreateFolder("TAKEN"));
            await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => other.Rename("taken"));
            // A quote or a colon in a name maps to the invalid-name exception, and 256 characters
            // map to CloudNameTooLongException.
            await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => folder.CreateFolder("a\"b"));
            await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => other.Rename("a:b"));
            await Assert.ThrowsAsync<CloudNameTooLongException>(() => folder.CreateFolder(new string('n', 256)));
            await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById("file.missing", null).Load());
            // A missing file throws on Load, while listing a missing folder returns empty instead
            // of throwing.
            Assert.Empty(await service.GetFolderById("folder.missing", null).List());
        }
    }
}

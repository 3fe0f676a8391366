// Example program: runs the library's jobs on Google Drive, SkyDrive and Dropbox, reached through
// the local stand-ins of stubs/ (StubServer), with StubAuthHandler as the sign-in window.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Stubs;

namespace CloudStorageService.Example
{
    static class Program
    {
        static int Main()
        {
            // Started before the first Run, since every store's requests in this program are sent
            // to it.
            StubServer.Start();
            try
            {
                // Each Run is waited on before the next starts, so the stores run one after
                // another. A fault surfaces from Wait as an AggregateException, is caught below,
                // and the remaining stores are skipped.
                Run("Google Drive", handler => CloudServiceFactory.GoogleDrive(handler)).Wait();
                Run("SkyDrive", handler => CloudServiceFactory.SkyDrive(handler)).Wait();
                Run("Dropbox", handler => CloudServiceFactory.Dropbox(handler, "en", "en")).Wait();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed: " + e);
                return 1;
            }
        }

        /// <summary>
        /// The create delegate is called twice with the same handler. The first call makes the
        /// service that does the file steps, and the second shows a new service signing in from
        /// what the handler kept.
        /// </summary>
        static async Task Run(string store, Func<IAuthHandler, ICloudService> create)
        {
            Console.WriteLine("== " + store);
            // Each store gets a fresh handler, so WindowCount counts only that store's sign-in
            // windows.
            var handler = new StubAuthHandler();
            var service = create(handler);
            await service.Login();
            Print("login", "sign-in window shown " + handler.WindowCount + " time(s)");

            var info = await service.GetAccountInfo();
            var quota = await service.GetQuota();
            // Falls back to userName when displayName is null. Google Drive's GetAccountInfo never
            // sets displayName, so for it the user name is printed.
            Print("account", (info.displayName ?? info.userName) + " <" + info.email + ">, " + quota.used + " of " + quota.total + " bytes used");

            var root = await service.GetKnownFolder(KnownFolderKey.Root);
            // The "N" format gives 32 hex digits without dashes, and the first 8 are kept, e.g.
            // "example-1a2b3c4d", so a rerun does not meet a folder left by an earlier run.
            var name = "example-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var folder = await root.CreateFolder(name);
            Print("create folder", folder.Name);

            var a = await Upload(folder, "a.txt", "Hello from the example program.");
            var b = await Upload(folder, "b.txt", "A second file.");
            Print("upload", a.Name + " (" + a.FileSize + " bytes), " + b.Name + " (" + b.FileSize + " bytes)");
            Print("list", string.Join(", ", (await folder.List()).Select(e => e.Name)));
            Print("download", await Download(a, 0, -1));
            // Offset 6 and size 4 of "Hello from the example program." cover indexes 6 to 9, so
            // this prints "from".
            Print("download bytes 6-9", await Download(a, 6, 4));

            var renamed = await a.Rename("renamed.txt");
            Print("rename", a.Name + " -> " + renamed.Name);
            var sub = await folder.CreateFolder("sub");
            var moved = await renamed.Move(sub);
            Print("move", moved.Name + " -> " + name + "/" + sub.Name);
            var copy = await b.Copy(sub);
            Print("copy", b.Name + " -> " + name + "/" + sub.Name + "/" + copy.Name);
            Print("share link", (await copy.GetSharedLink()).ToString());
            // The path uses b's first name and place, which still hold because b was copied, not
            // moved.
            var byPath = await service.GetEntryByPath("/" + name + "/" + b.Name);
            Print("entry by path", "/" + name + "/" + b.Name + " -> " + byPath.Name + " (id " + byPath.Id + ")");
            await folder.Delete();
            Print("delete", name + " and all in it");

            // A second service with the same handler; its Login can use the token the first Login
            // left in the handler, so WindowCount should not rise.
            var again = create(handler);
            await again.Login();
            Print("sign in again", "from the kept token, window shown " + handler.WindowCount + " time(s) in all");
            await again.Logout();
            Print("logout", "done");
        }

        /// <summary>
        /// Uploads, then loads the file: some stores hand back an entry that holds only its id.
        /// </summary>
        static async Task<ICloudFile> Upload(ICloudFolder folder, string name, string text)
        {
            var file = await folder.Upload(name, new MemoryStream(Encoding.UTF8.GetBytes(text)), CancellationToken.None, null, null);
            await file.Load();
            return file;
        }

        static async Task<string> Download(ICloudFile file, long offset, long size)
        {
            var stream = new MemoryStream();
            await file.Download(stream, CancellationToken.None, null, offset, size, false);
            // Quotes make empty or space-only content visible in the output.
            return "\"" + Encoding.UTF8.GetString(stream.ToArray()) + "\"";
        }

        static void Print(string step, string result)
        {
            // The step column is 20 characters wide; the longest step here, "download bytes 6-9",
            // is 18.
            Console.WriteLine("  " + step.PadRight(20) + result);
        }
    }
}

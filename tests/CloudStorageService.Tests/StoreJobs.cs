/*
 * Holds the shared steps the store tests use: a fresh folder, an upload of text, a download to
 * text, and a sorted list of names. Each step goes only through the public interfaces, with text
 * encoded as UTF-8.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// The steps the store tests share, each through the library's own calls.
    /// </summary>
    static class StoreJobs
    {
        public static async Task<ICloudFolder> NewFolder(ICloudService service)
        {
            var root = await service.GetKnownFolder(KnownFolderKey.Root);
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new uniquely
            // named folder under the root.
            return await root.CreateFolder("t-" + Guid.NewGuid().ToString("N"));
        }

        public static Task<ICloudFile> Upload(ICloudFolder folder, string name, string text)
        {
            return folder.Upload(name, new MemoryStream(Encoding.UTF8.GetBytes(text)), CancellationToken.None, null, null);
        }

        public static async Task<string> Download(ICloudFile file, long offset = 0, long size = -1, bool cloudSync = false)
        {
            var output = new MemoryStream();
            // The defaults, offset 0 and size -1, download the whole file.
            await file.Download(output, CancellationToken.None, null, offset, size, cloudSync);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        public static async Task<string[]> Names(ICloudFolder folder)
        {
            // OrderBy uses the culture-aware default comparer, so "b" sorts before "Q5 …" even
            // though an ordinal sort would put the capital first.
            return (await folder.List()).Select(e => e.Name).OrderBy(n => n).ToArray();
        }
    }
}

/*
 * Resolves a path string to a cloud entry; the interface has no access modifier, so it is internal
 * to its assembly.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    interface ICloudPathService
    {
        Task<ICloudEntry> GetEntryByPath(string path);
    }
}

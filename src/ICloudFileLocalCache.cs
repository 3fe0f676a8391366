/*
 * Resolves a local cache path string for a file, asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileLocalCache
    {
        Task<string> GetLocalCachePath(CancellationToken cancellationToken);
    }
}

/*
 * Offers Move and Copy that take a target name and an optional cancellation token, unlike the
 * ICloudEntry versions, which take no token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ILazyCloudIO
    {
        Task<ICloudEntry> Move(ICloudFolder folder, string name, CancellationToken cancellationToken = default(CancellationToken));

        Task<ICloudEntry> Copy(ICloudFolder folder, string name, CancellationToken cancellationToken = default(CancellationToken));
    }
}

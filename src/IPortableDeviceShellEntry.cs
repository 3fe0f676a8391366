/*
 * Gets a portable-device shell entry asynchronously as an untyped object, along with its shell
 * item id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IPortableDeviceShellEntry
    {
        Task<object> GetPortableDeviceShellEntry(CancellationToken cancellationToken = default(CancellationToken));

        string GetShellItemId();
    }
}

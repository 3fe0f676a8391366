/*
 * Lists a folder by passing ICloudEntry arrays to a callback; the returned Task carries no
 * entries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolderVirtualizationList
    {
        Task ListVirtualization(Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken));
    }
}

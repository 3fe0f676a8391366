/*
 * Lists a folder's tracked share-link files, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolderListTrackShareLink
    {
        Task<ICloudEntry[]> ListTrackShareLinkFiles(CancellationToken cancellationToken = default(CancellationToken));
    }
}

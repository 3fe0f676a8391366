/*
 * Gets an image file's date taken as a nullable DateTime, so callers must handle null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileImageDateTaken
    {
        Task<Nullable<DateTime>> GetImageDateTaken(CancellationToken cancellationToken = default(CancellationToken));
    }
}

/*
 * Fetches a file's thumbnail as a System.Drawing Bitmap, a disposable GDI+ object.
 */
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileThumbnail
    {
        Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken));
    }
}

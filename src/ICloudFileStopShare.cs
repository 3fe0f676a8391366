/*
 * Declares an async operation that stops sharing a file.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileStopShare
    {
        Task StopShare();
    }
}

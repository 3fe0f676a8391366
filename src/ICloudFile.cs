/*
 * Extends ICloudEntry with a file size held as a 64-bit count.
 */
namespace CloudStorageService
{
    public interface ICloudFile : ICloudEntry
    {
        long FileSize { get; }
    }

}

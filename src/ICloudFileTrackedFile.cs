/*
 * Exposes a flag that marks a file as tracked.
 */
namespace CloudStorageService
{
    public interface ICloudFileTrackedFile
    {
        bool IsTrackedFile { get; }
    }
}

/*
 * Exposes whether the service is an S3 cloud.
 */
namespace CloudStorageService
{
    public interface ICloudType
    {
        bool IsS3Cloud { get; }
    }
}

/*
 * Adds untyped ResumableData to ICloudException, the same object type as the uploads'
 * extraResumableData parameters.
 */
namespace CloudStorageService
{
    public interface ICloudResumableException : ICloudException
    {
        object ResumableData { get; set; }
    }
}

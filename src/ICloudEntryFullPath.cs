/*
 * Exposes an entry's path as an array of name segments.
 */
namespace CloudStorageService
{
    public interface ICloudEntryFullPath
    {
        string[] FullPath { get; }
    }
}

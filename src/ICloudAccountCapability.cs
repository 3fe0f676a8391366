/*
 * Lets an account report whether it supports sharing files.
 */
namespace CloudStorageService
{
    public interface ICloudAccountCapability
    {
        bool IsSupportShareFiles();
    }
}

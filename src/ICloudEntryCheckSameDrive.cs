/*
 * Lets an entry tell whether another entry shares its drive.
 */
namespace CloudStorageService
{
    public interface ICloudEntryCheckSameDrive
    {
        bool CheckIfInTheSameDrive(ICloudEntry cloudEntry);
    }
}

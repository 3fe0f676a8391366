/*
 * Exposes a library's default folder, its path, all of its folder paths and an open path.
 */
namespace CloudStorageService
{
    public interface ISubLibrary
    {
        string DefaultFolderPath { get; }

        string[] GetAllFolderPath { get; }

        ICloudFolder DefaultFolder { get; }

        string ShellOpenPath { get; }
    }
}

/*
 * Describes a link's target: whether it is a file or folder, its parse name, its system path and
 * its shell item.
 */
namespace CloudStorageService
{
    public interface ILinkFile
    {
        bool TargetIsFileSystemFolder { get; }

        bool TargetIsFileSystemFile { get; }

        string TargetParseName { get; }

        string TargetSystemPath { get; }

        object TargetShellItem { get; }
    }
}

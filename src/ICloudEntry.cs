/*
 * Defines the shared contract of cloud files and folders: identity, parent folder, creation and
 * modification dates, an EntryCapability bitmask and async operations. Rename, Move, Copy and
 * Restore each complete with an ICloudEntry for the resulting entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Each member is its own bit, so a capability set is an OR of them; Delete | Rename |
    /// NewFolder is 0x0007, and None (0) means no operation is flagged.
    /// </summary>
    [Flags]
    public enum EntryCapability
    {
        None                     = 0x0000,
        Delete                   = 0x0001,
        Rename                   = 0x0002,
        NewFolder                = 0x0004,
        MoveFile                 = 0x0008,
        CopyFile                 = 0x0010,
        MoveFolder               = 0x0020,
        CopyFolder               = 0x0040,
        MoveToRecycleBin         = 0x0080,
        Restore                  = 0x0100,
        ShareLink                = 0x0200,
        SearchFile               = 0x0400,
        Edit                     = 0x0800,
    }

    public interface ICloudEntry
    {
        string Id { get; }

        bool Loaded { get; }

        string Name { get; }

        ICloudFolder Parent { get; }

        DateTime CreateDate { get; }

        DateTime ModifiedDate { get; }

        EntryCapability Capability { get; }

        Task Load();

        Task<ICloudEntry> Rename(string name);

        Task<ICloudEntry> Move(ICloudFolder folder);

        Task<ICloudEntry> Copy(ICloudFolder folder);

        Task<ICloudEntry> Move(ICloudFolder folder, string name);

        Task<ICloudEntry> Copy(ICloudFolder folder, string name);

        /// <summary>
        /// Delete and MoveToRecycleBin default their token to new CancellationToken(), which equals
        /// default(CancellationToken) and never cancels.
        /// </summary>
        Task Delete(CancellationToken cancellationToken = new CancellationToken());

        Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = new CancellationToken());

        Task<ICloudEntry> Restore();

        Task<Uri> GetSharedLink();

        Task TrashDelete(CancellationToken cancellationToken = default(CancellationToken));
    }
}

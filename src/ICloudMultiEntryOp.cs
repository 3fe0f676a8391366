/*
 * Declares batch delete, recycle, move and copy over an entry array, each reporting
 * ProgressStatusData. All of them except DeleteEntries complete with an IFileMultiOpResult, which
 * holds an entry-to-entry map and an undo function.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudMultiEntryOp
    {
        Task DeleteEntries(ICloudEntry[] cloudEntries, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task<IFileMultiOpResult> MoveEntriesToRecycleBin(ICloudEntry[] cloudEntries, IntPtr owner, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task<IFileMultiOpResult> Move(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
        Task<IFileMultiOpResult> Copy(ICloudEntry[] cloudEntries, ICloudFolder folder, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
    }
}

/*
 * Undo delegate that takes a replace list and returns an updated one, with cancellation and
 * progress reporting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public delegate Task<CloudEntryReplaceList> MultiOpUndoFunc(CloudEntryReplaceList replaceList, CancellationToken cancellationToken, Action<ProgressStatusData> progress);
}

/*
 * Attaches cancellation, progress reporting and an undo function to a Task, and each method is
 * keyed by the Task object itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IControllableTask
    {
        Func<CloudEntryReplaceList, Task<CloudEntryReplaceList>> TakeUndoTask(Task task, Action<ICloudEntry, ICloudEntry> triggerOnChange);

        void SetCancellationToken(Task task, CancellationToken cancellationToken);

        void SetTaskProgressReporter(Task task, Action<ProgressStatusData> progress);
    }
}

/*
 * Result of a batch operation: an entry-to-entry map, a duplicate-files flag and an undo function.
 */
using System.Collections.Generic;

namespace CloudStorageService
{
    public interface IFileMultiOpResult
    {
        Dictionary<ICloudEntry, ICloudEntry> GetResult();

        MultiOpUndoFunc GetUndoFunc(System.Action<ICloudEntry, ICloudEntry> triggerOnChange);

        bool HasDuplicateFiles();
    }
}

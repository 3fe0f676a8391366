using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// In-memory index of entries by id. For each cached folder it also holds its child ids, and a
    /// folder's presence in _folderMap means its children are known. It has no locking, and list
    /// continuations write to both maps.
    /// </summary>
    public class CloudCache
    {
        private readonly Dictionary<string, ICloudEntry> _entryMap = new Dictionary<string, ICloudEntry>();

        private readonly Dictionary<string, List<string>> _folderMap = new Dictionary<string, List<string>>();

        /// <summary>
        /// The parent must already be cached as a folder, and the id must be new. Otherwise nothing
        /// changes and false is returned. A new folder gets an empty child list, so it counts as
        /// fully known.
        /// </summary>
        public bool AddEntry(ICloudEntry entry, ICloudFolder parent)
        {
            var parentId = parent.Id;
            List<string> entries;

            var id = entry.Id;

            ICloudEntry existingEntry;
            _entryMap.TryGetValue(id, out existingEntry);

            // existingEntry is looked up by this id, so a non-null value already means a
            // duplicate.
            if (!_folderMap.TryGetValue(parentId, out entries) ||
                existingEntry != null && existingEntry.Id == entry.Id)
            {
                // parent not exists or another entry with the same id has been added.
                return false;
            }

            entries.Add(id);
            _entryMap.Add(id, entry);

            if (entry is ICloudFolder)
            {
                _folderMap[id] = new List<string>();
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the parent is not cached. A folder's cached descendants are
        /// removed with it.
        /// </summary>
        public bool RemoveEntry(ICloudEntry entry, ICloudFolder parent)
        {
            var parentId = parent.Id;
            List<string> entries;
            if (!_folderMap.TryGetValue(parentId, out entries))
            {
                return false;
            }

            var id = entry.Id;
            entries.Remove(id);
            _entryMap.Remove(id);

            var folder = entry as ICloudFolder;
            if (folder != null && _folderMap.TryGetValue(id, out entries))
            {
                foreach (var entryId in new List<string>(entries))
                {
                    RemoveEntry(_entryMap[entryId], folder);
                }

                _folderMap.Remove(id);
            }

            return true;
        }

        /// <summary>
        /// Find cloud entries according given name, case-insensitively (entry with name, and smae name but different cases are considered same.
        /// different Cloud provider natively return different results, we need to normalize the results in a fast way.
        /// </summary>
        /// <param name="folder">Folder find inside.</param>
        /// <param name="name">Name to find.</param>
        /// <param name="useList">
        /// whether or not to use List. Use List when find of provider's API incurs huge latency.
        /// CloudKitV2::SearchAndCache later relies on FIND api to build its entries, which is inefficient for CloudKit.
        /// So we use another API to ask cache whether or not we are sure about the entries, or sync from
        /// server first.
        /// </param>
        public Task<ICloudEntry[]> Find(ICloudFolder folder, string name, bool useList = false)
        {
            // If the folder's children are cached, answers from the cache with a completed task.
            // Otherwise it uses the folder's own Find, or lists the folder when useList is set or
            // Find is unavailable.
            var folderId = folder.Id;
            List<string> folderEntries;
            if (_folderMap.TryGetValue(folderId, out folderEntries))
            {
                var resultEntries = new List<ICloudEntry>();

                foreach (var entryId in folderEntries)
                {
                    var entry = _entryMap[entryId];
                    if (string.Equals(entry.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        resultEntries.Add(entry);
                    }
                }

                // Build from cache only.
                return Task<ICloudEntry[]>.Factory.CompletedTask(resultEntries.ToArray());
            }
            else
            {
                if (!useList && folder is ICloudFolderFind)
                {
                    return ((ICloudFolderFind) folder).Find(name);
                }

                // build from server side search.
                return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
                {
                    // List from cloud storage.
                    folder.List(CancellationToken.None).ContinueWithTCS(tcs, entries =>
                    {
                        var loadingChildren = new List<Task>();
                        // Listing replaces the cached child list and overwrites entries by id.
                        // After this the folder counts as cached.
                        var entryIds = _folderMap[folderId] = new List<string>(entries.Length);
                        foreach (var entry in entries)
                        {
                            var entryId = entry.Id;
                            _entryMap[entryId] = entry;
                            entryIds.Add(entryId);
                            // Load child entries of target entry.
                            // Why do we need to load children? => design decision that target API
                            // (CloudKitV2::SearchAndCache) do not know GetChildId API thus not works for detached entries.
                            if (!entry.Loaded) loadingChildren.Add(entry.Load());
                        }

                        // With nothing to load, the result is set at once.
                        if (loadingChildren.Count == 0)
                        {
                            FilterFindResult(tcs, entries, name);
                            return;
                        }

                        // The result is set only after all child loads finish.
                        // ExecuteSynchronously runs this on the thread that completes the last
                        // load.
                        Task.Factory.ContinueWhenAll(loadingChildren.ToArray(), _ => tcs.Execute(() => FilterFindResult(tcs, entries, name)),
                            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    });
                });
            }
        }

        /// <summary>
        /// Uses the same ordinal case-insensitive match as the cached path, so both paths return
        /// the same names.
        /// </summary>
        private void FilterFindResult(TaskCompletionSource<ICloudEntry[]> tcs, ICloudEntry[] entries, string name)
        {
            var matchEntries = new List<ICloudEntry>();
            foreach (var entry in entries)
            {
                if (string.Equals(entry.Name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    matchEntries.Add(entry);
                }
            }

            tcs.SetResult(matchEntries.ToArray());
        }
    }
}

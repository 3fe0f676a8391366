/*
 * Extension methods that give one calling surface over cloud entries, files, folders and services
 * whose optional abilities are exposed as extra interfaces. Each method tests for an interface and
 * calls it, falls back to a more generic route, or throws NotSupportedException. Async steps are
 * chained by creating an outer task with StartNewTCS and completing its TaskCompletionSource from
 * continuations of inner tasks, so results, errors and cancellation pass from the inner call to
 * the caller. Downloads can read a local cache file before going to the server. Folder uploads,
 * path lookup, full-path building and parent loading are built from listing, loading, creating,
 * renaming and deleting entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public static class CloudFileExtension
    {
        public static bool IsTrackedFile(this ICloudFile cloudFile)
        {
            // Returns false for any file that does not implement ICloudFileTrackedFile, rather
            // than failing.
            return cloudFile is ICloudFileTrackedFile && (cloudFile as ICloudFileTrackedFile).IsTrackedFile;
        }
        public static Task<Uri> GetReShareUri(this ICloudEntry cloudFile, Uri uri)
        {
            if (cloudFile is ICloudFileReShare)
            {
                return (cloudFile as ICloudFileReShare).GetReShareUri(uri);
            }
            // The throw happens when the method is called, not as a faulted task, so callers see
            // it before they can await anything.
            throw new NotSupportedException();
        }
        /// <summary>
        /// Dates are passed as strings from the default ToString, so their format follows the
        /// current culture. Entries that are not ICloudFile, such as folders, report a size of 0.
        /// </summary>
        public static Task<Uri> TrackingShare(this ICloudEntry cloudEntry, ICloudService zipShareService, string authId, Uri uri, string appName, string typeName)
        {
            if (!(zipShareService is ICloudTrackingShareService))
                throw new NotSupportedException();
            // The tracking call is made on the service, not the entry, and the entry supplies only
            // the metadata.
            return (zipShareService as ICloudTrackingShareService).TrackingShared(
                uri,
                authId,
                cloudEntry.Id,
                cloudEntry.CreateDate.ToString(),
                cloudEntry.ModifiedDate.ToString(),
                cloudEntry.Name,
                (cloudEntry is ICloudFile) ? (cloudEntry as ICloudFile).FileSize : 0,
                appName,
                typeName);
        }
        /// <summary>
        /// A cancellation by the user comes back as a faulted task holding
        /// CloudOperationIgnoredByUserException. That case becomes a canceled task, so only real
        /// failures reach callers as exceptions.
        /// </summary>
        public static Task StopShare(this ICloudFile zipShareFile)
        {
            if (zipShareFile is ICloudFileStopShare)
            {
                return Task.Factory.StartNewTCS(tcs =>
                {
                    (zipShareFile as ICloudFileStopShare).StopShare()
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    tcs.SetResult(); return;

                                case TaskStatus.Faulted:
                                    // Only the first inner exception is kept. The
                                    // AggregateException wrapper is dropped, so callers see the
                                    // provider's own exception type.
                                    if (task.Exception.InnerException is CloudOperationIgnoredByUserException)
                                        tcs.SetCanceled();
                                    else
                                        tcs.SetException(task.Exception.InnerException);
                                    return;

                                case TaskStatus.Canceled:
                                    tcs.SetCanceled(); return;

                                // A continuation normally sees only one of the three final states;
                                // any other status is reported as an error.
                                default: throw new InvalidOperationException("Task not completed");
                            }
                        });
                });
            }
            throw new NotSupportedException();
        }
        /// <summary>
        /// With cloudSync set and a cache-capable file, the cache path is looked up first. A
        /// non-null path is read locally. A null path or a failed lookup falls back to the server,
        /// and a canceled lookup cancels the whole download. Without cloudSync, or for other files,
        /// the call goes straight to the server.
        /// </summary>
        public static Task Download(this ICloudFile cloudFile, Stream stream, CancellationToken cancellationToken, Action<long> progress, long rangeOffset, long rangeSize, bool cloudSync)
        {
            if (cloudSync && cloudFile is ICloudFileLocalCache)
            {
                return Task.Factory.StartNewTCS(tcs =>
                {
                    (cloudFile as ICloudFileLocalCache).GetLocalCachePath(cancellationToken)
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    string localCachedFilePath = task.Result;
                                    if (localCachedFilePath != null)
                                        DownloadFromLocal(localCachedFilePath, stream, rangeOffset, rangeSize, cancellationToken, progress).CompleteWithTCS(tcs);
                                    else
                                        DownloadFromServer(cloudFile, stream, cancellationToken, progress, rangeOffset, rangeSize).CompleteWithTCS(tcs);
                                    break;

                                // A failed cache lookup is not passed on. The download is retried
                                // from the server, so the caller sees only the server's outcome.
                                case TaskStatus.Faulted:
                                    var e = task.Exception;
                                    DownloadFromServer(cloudFile, stream, cancellationToken, progress, rangeOffset, rangeSize).CompleteWithTCS(tcs);
                                    break;

                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled(); break;
                            }
                        });
                });
            }
            return DownloadFromServer(cloudFile, stream, cancellationToken, progress, rangeOffset, rangeSize);
        }

        /// <summary>
        /// When ExternalManager.ExternalTransfer is set, the external route is tried first. After
        /// that come the ranged Download, then ReadStream with a copy action from Utils. A file
        /// with none of these interfaces gets NotSupportedException, thrown synchronously.
        /// </summary>
        private static Task DownloadFromServer(this ICloudFile cloudFile, Stream stream, CancellationToken cancellationToken, Action<long> progress, long rangeOffset, long rangeSize)
        {
            if (ExternalManager.ExternalTransfer != null && cloudFile is ICloudFileDownloadUploadExternal)
            {
                return (cloudFile as ICloudFileDownloadUploadExternal).DownloadExternal(stream, cancellationToken, progress);
            }
            else if (cloudFile is ICloudFileDownloadUpload)
            {
                return (cloudFile as ICloudFileDownloadUpload).Download(rangeOffset, rangeSize, stream, cancellationToken, progress);
            }
            else if (cloudFile is ICloudFileReadWrite)
            {
                // ReadStream is given a callback built by Utils.DownloadAction, which takes the
                // target stream, token, progress and rangeSize. The range is also passed to
                // ReadStream itself.
                return (cloudFile as ICloudFileReadWrite).ReadStream(
                    Utils.DownloadAction(stream, cancellationToken, progress, rangeSize), rangeOffset, rangeSize, cancellationToken);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies a cached local file, or part of it, into the caller's stream on the async path
        /// with 4096-byte buffers and progress reports. A rangeSize of -1 means the whole file. Any
        /// other value wraps the file in a sub-stream bounded by rangeOffset and rangeSize.
        /// </summary>
        private static Task DownloadFromLocal(string cacheFilePath, Stream stream, long rangeOffset, long rangeSize, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                Stream readStream;
                // streamToDispose tracks which stream the finally block must close if setup
                // throws. It points at the sub-stream once one replaces the file stream.
                Stream streamToDispose = null;
                try
                {
                    readStream = new FileStream(cacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
                    streamToDispose = readStream;
                    if (rangeSize != -1)
                    {
                        readStream = readStream.CreateSubStream(rangeOffset, rangeSize);
                        streamToDispose = readStream;
                    }

                    // Once the copy has started, the continuation disposes readStream and passes
                    // the copy's outcome to tcs.
                    readStream.CopyToAsync(stream, 4096, cancellationToken, progress)
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            readStream.SafeDispose();
                            task.TransferToTCS(tcs);
                        });
                    // Clearing the reference hands ownership to the continuation. Without it, the
                    // finally block would close the stream while the copy is still reading.
                    streamToDispose = null;
                }
                finally
                {
                    if (streamToDispose != null) streamToDispose.Dispose();
                }
            });
        }
        /// <summary>
        /// Picks the first upload route the file supports, in the order external, resumable Upload,
        /// then WriteStream. Only the resumable route receives resumeData. Each route returns the
        /// resulting ICloudFile.
        /// </summary>
        public static Task<ICloudFile> Upload(this ICloudFile cloudFile, Stream stream, CancellationToken cancellationToken, Action<long> progress, object resumeData)
        {
            if (ExternalManager.ExternalTransfer != null && cloudFile is ICloudFileDownloadUploadExternal)
            {
                return (cloudFile as ICloudFileDownloadUploadExternal).UploadExternal(stream, cancellationToken, progress);
            }
            else if (cloudFile is ICloudFileDownloadUpload) //우선순위  Transfer -> Resume -> Write
            {
                return (cloudFile as ICloudFileDownloadUpload).Upload(stream, cancellationToken, progress, resumeData);
            }
            else if (cloudFile is ICloudFileReadWrite)
            {
                // WriteStream needs the total size in advance, so stream.GetLength() is read
                // before any data is written.
                return (cloudFile as ICloudFileReadWrite).WriteStream(stream.GetLength(),
                           Utils.UploadAction(stream, cancellationToken, progress), cancellationToken);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a file named name in the folder and fills it from stream. The three direct
        /// folder interfaces are tried first, and only the second receives resumeData. Otherwise an
        /// empty file is created and then uploaded with the ICloudFile Upload above.
        /// </summary>
        public static Task<ICloudFile> Upload(this ICloudFolder cloudFolder, string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object resumeData)
        {
            if (ExternalManager.ExternalTransfer != null && cloudFolder is ICloudFolderCreateFileUploadExternal)
            {
                return (cloudFolder as ICloudFolderCreateFileUploadExternal).CreateFileUploadExternal(name, stream, cancellationToken, progress);
            }
            else if (cloudFolder is ICloudFolderCreateFileUpload)
            {
                return (cloudFolder as ICloudFolderCreateFileUpload).CreateFileUpload(name, stream, cancellationToken, progress, resumeData);
            }
            else if (cloudFolder is ICloudFolderCreateFileWrite)
            {
                return (cloudFolder as ICloudFolderCreateFileWrite).CreateFileWriteStream(name, stream.GetLength(),
                           Utils.UploadAction(stream, cancellationToken, progress), cancellationToken);
            }
            // On the fallback route, a canceled or failed upload deletes the newly created file
            // before the returned task finishes. Whether the delete succeeds or fails is ignored,
            // so the caller sees only the upload's cancellation or error.
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                cloudFolder.CreateFile(name, cancellationToken)
                    .ContinueWithTCS(tcs, (ICloudFile cloudFile) =>
                    {
                        try
                        {
                            // Upload can throw synchronously, for example NotSupportedException
                            // when the new file supports no transfer interface. The catch below
                            // cleans up the created file in that case too.
                            cloudFile.Upload(stream, cancellationToken, progress, resumeData).ContinueWith(task =>
                            {
                                if (task.IsCanceled)
                                {
                                    cloudFile.Delete().ContinueWith(_ => tcs.SetCanceled(),
                                        CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                                }
                                else if (task.IsFaulted)
                                {
                                    cloudFile.Delete().ContinueWith(_ =>
                                    {
                                        // All inner exceptions of the failed upload are passed on
                                        // unwrapped, rather than the AggregateException itself.
                                        tcs.SetException(task.Exception.InnerExceptions);
                                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                                }
                                else
                                {
                                    tcs.SetResult(cloudFile);
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                        }
                        catch (Exception e)
                        {
                            cloudFile.Delete().ContinueWith(_ =>
                            {
                                tcs.SetException(e);
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                        }
                    });
            });
        }

        /// <summary>
        /// The entry that a move or copy gives is renamed when its name is not the wanted one.
        /// </summary>
        internal static Task<ICloudEntry> RenameAfter(this Task<ICloudEntry> moveOrCopy, string name)
        {
            // The comparison is exact and case-sensitive. A copy that lands as "a.txt" when
            // "A.txt" was asked for is still renamed, and the task completes with the renamed
            // entry's result.
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                moveOrCopy.ContinueWithTCS(tcs, entry =>
                {
                    if (entry.Name == name)
                        tcs.SetResult(entry);
                    else
                        entry.Rename(name).CompleteWithTCS(tcs);
                });
            });
        }

        /// <summary>
        ///     Search child entry with given name.
        /// </summary>
        /// <returns>Matched child entries.</returns>
        public static Task<ICloudEntry[]> Find(this ICloudFolder folder, string name)
        {
            // A folder with its own Find receives name unchecked. The null and empty checks below
            // guard only the listing fallback.
            if (folder is ICloudFolderFind)
                return (folder as ICloudFolderFind).Find(name);

            if (name == null)
                throw new ArgumentNullException("name");
            if (name.Length == 0)
                throw new ArgumentException("Empty name", "name");

            // The fallback lists the folder and starts Load for every entry not yet loaded, all at
            // once. Names are matched only after the listing needs no loads, or after every load
            // has finished.
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                folder.List().ContinueWithTCS(tcs, entries =>
                {
                    List<Task> loadTasks = new List<Task>();
                    foreach (var entry in entries)
                        if (!entry.Loaded)
                            loadTasks.Add(entry.Load());

                    if (loadTasks.Count == 0)
                    {
                        tcs.SetResult(GetMatchEntriesByName(entries, name).ToArray());
                    }
                    else
                    {
                        // ContinueWhenAll runs when all loads have finished, including failed or
                        // canceled ones. A failed load does not stop matching against the names
                        // the entries then have.
                        Task.Factory.ContinueWhenAll(loadTasks.ToArray(), tasks =>
                        {
                            tcs.Execute(() =>
                            {
                                tcs.SetResult(GetMatchEntriesByName(entries, name).ToArray());
                            });
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    }
                });
            });
        }

        /// <summary>
        /// Matches ordinally and ignores case. Listing order is kept and every match is returned,
        /// so two entries "Report" and "REPORT" both match "report". No match gives an empty list,
        /// never null.
        /// </summary>
        public static List<ICloudEntry> GetMatchEntriesByName(this ICloudEntry[] entries, string name)
        {

            List<ICloudEntry> list = new List<ICloudEntry>();

            foreach (var entry in entries)
                if (string.Compare(entry.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                {

                    list.Add(entry);

                }

            return list;
        }
        /// <summary>
        ///     Get entry by path
        /// </summary>
        /// <returns>Matched child entries.</returns>
        /// <exception cref="CloudFileNotFoundException">Not found.</exception>
        public static Task<ICloudEntry> GetEntryByPath(this ICloudFolder folder, string path)
        {
            if (folder is ICloudPathService)
                return (folder as ICloudPathService).GetEntryByPath(path);

            if (path == null)
                throw new ArgumentNullException("path");

            int p = path.IndexOf('/');
            if (p < 0)
                return Find(folder, path).ContinueWith(task =>
                {
                    // If Find failed or was canceled, reading Result throws, so the returned task
                    // faults with that error wrapped in an AggregateException.
                    var result = task.Result;
                    if (result.Length == 0)
                        throw new CloudFileNotFoundException(path);
                    return result[0];
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            else
                return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                {
                    string firstName = path.Substring(0, p);

                    Find(folder, firstName).ContinueWithTCS(tcs, entries =>
                    {
                        // Matches that are files are skipped. The lookup fails only if no match of
                        // this segment is a folder, and the exception names that segment.
                        foreach (var entry in entries)
                        {
                            var entryFolder = entry as ICloudFolder;
                            if (entryFolder != null)
                            {
                                GetEntryByPath(entryFolder, path.Substring(p + 1)).CompleteWithTCS(tcs);
                                return;
                            }
                        }
                        throw new CloudFileNotFoundException(firstName);
                    });
                });
        }

        /// <summary>
        /// Resolves an absolute path from the service's root folder, unless the service resolves
        /// paths itself. Example: "/" returns the root folder. "/docs/a.txt" strips the leading
        /// slash and resolves "docs/a.txt" from the root with the folder overload.
        /// </summary>
        public static Task<ICloudEntry> GetEntryByPath(this ICloudService service, string path)
        {
            if (service is ICloudPathService)
                return (service as ICloudPathService).GetEntryByPath(path);

            if (path == null)
                throw new ArgumentNullException("path");
            // A path that is empty or lacks a leading slash is rejected before any service call.
            if (path.Length == 0 || path[0] != '/')
                throw new ArgumentException("Path is not start with \"/\"", "path");

            if (path.Length == 1)
                return service.GetKnownFolder(KnownFolderKey.Root).ContinueWith(task =>
                {
                    return (ICloudEntry)task.Result;
                });
            else
                return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                {
                    service.GetKnownFolder(KnownFolderKey.Root).ContinueWithTCS(tcs, folder =>
                    {
                        GetEntryByPath(folder, path.Substring(1)).CompleteWithTCS(tcs);
                    });
                });
        }

        /// <summary>
        /// Flag test: true when any bit of capability is supported. With A | B asked and only A
        /// supported, the result is true, so test combined flags one at a time when all are
        /// required.
        /// </summary>
        public static bool GetCapability(this ICloudService service, CloudCapability capability)
        {
            return (service.GetCapability() & capability) != 0;
        }

        /// <summary>
        /// 서비스에서 지원하는  ShareId를 같이 전달
        /// </summary>
        public static Task<ICloudFolder> GetKnownFolder(this ICloudService service, KnownFolderKey key, string folderId)
        {



            if (service is ICloudReShareService)
            {
                // For reshare-capable services, the key goes with a flag that is true when
                // folderId contains "SharedFiles". folderId must then be non-null. Other services
                // ignore folderId.
                return (service as ICloudReShareService).GetKnownFolder(key, folderId.Contains("SharedFiles"));
            }



            return service.GetKnownFolder(key);

        }



        /// <summary>
        /// Same any-bit rule as the service overload, applied to the entry's Capability flags.
        /// </summary>
        public static bool GetCapability(this ICloudEntry entry, EntryCapability capability)
        {
            return (entry.Capability & capability) != 0;
        }

        public static bool GetSearchCapability(this ICloudEntry entry, SearchCapability capability)
        {
            // The SearchFile flag is checked first, so the cast is used only for entries that
            // claim search support. Such entries must also implement ICloudFolderSearchFiles, or
            // the cast gives null.
            return (entry.Capability & EntryCapability.SearchFile) != 0 && ((entry as ICloudFolderSearchFiles).SearchCapability & capability) != 0;
        }

        /// <summary>
        /// Gets full path fragments up to root folder.
        /// </summary>
        public static Task<string[]> GetFullPath(this ICloudEntry entry)
        {
            return Task<string[]>.Factory.StartNewTCS(tcs =>
            {
                if (entry is ICloudEntryFullPath)
                {
                    var entryFullPath = (ICloudEntryFullPath)entry;
                    tcs.SetResult(entryFullPath.FullPath);
                }
                else
                {
                    entry.GetFullPathRecursively()
                        .ContinueWithTCS(tcs, pathFragments =>
                        {
                            tcs.SetResult(pathFragments.ToArray());
                        });
                }
            });
        }

        /// <summary>
        /// Loads the entry first if it is not yet loaded, then reads its Parent. Each ancestor is
        /// loaded in turn as the walk climbs.
        /// </summary>
        private static Task<List<string>> GetFullPathRecursively(this ICloudEntry entry)
        {
            return Task<List<string>>.Factory.StartNewTCS(tcs =>
            {
                if (!entry.Loaded)
                {
                    entry.Load().ContinueWithTCS(tcs, () =>
                    {
                        GetFullPathRecursively(entry, tcs);
                    });
                }
                else
                    GetFullPathRecursively(entry, tcs);
            });
        }

        /// <summary>
        /// An entry with no parent is treated as the root and starts the list. Each level appends
        /// its own name after its ancestors' list completes, which puts the list in root-first
        /// order.
        /// </summary>
        private static void GetFullPathRecursively(this ICloudEntry entry, TaskCompletionSource<List<string>> tcs)
        {
            var parent = entry.Parent;
            if (parent == null)
                tcs.SetResult(new List<string>() { entry.Name });
            else
                GetFullPathRecursively(parent)
                    .ContinueWithTCS(tcs, pathFragments =>
                    {
                        pathFragments.Add(entry.Name);
                        tcs.SetResult(pathFragments);
                    });
        }

        /// <summary>
        /// Loads parent with all parents.
        /// </summary>
        public static Task LoadWithAllParent(this ICloudEntry entry, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                LoadWithAllParentTCS(tcs, entry, cancellationToken);
            });
        }

        /// <summary>
        /// No token is passed, so the walk cannot be canceled.
        /// </summary>
        public static Task LoadWithAllParent(this ICloudEntry entry)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                LoadWithAllParentTCS(tcs, entry);
            });
        }

        /// <summary>
        /// The token is checked before each step. Cancellation therefore stops the walk between
        /// loads but does not interrupt a load already running, and it ends the task as canceled.
        /// </summary>
        private static void LoadWithAllParentTCS(TaskCompletionSource<VoidTaskResult> tcs, ICloudEntry entry, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (cancellationToken.CanBeCanceled && cancellationToken.IsCancellationRequested)
            {
                tcs.SetCanceled();
                return;
            }

            // A null entry means the walk has passed the root, or the caller passed null, and it
            // completes with success.
            if (entry == null)
            {
                tcs.SetResult();
            }
            else if (entry.Loaded)
            {
                // Already-loaded entries recurse directly on the same thread, so a long chain of
                // loaded ancestors is walked synchronously.
                LoadWithAllParentTCS(tcs, entry.Parent, cancellationToken);
            }
            else
            {
                entry.Load().ContinueWithTCS(tcs, () =>
                {
                    LoadWithAllParentTCS(tcs, entry.Parent, cancellationToken);
                });
            }
        }
    }
}

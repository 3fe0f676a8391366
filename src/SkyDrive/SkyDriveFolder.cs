/*
 * A SkyDrive folder entry that lists its children and creates files and folders inside itself.
 * Each of these runs an asynchronous SkyDriveAPI call keyed by the folder's _id and the shared
 * OAuth2Service. Results are wrapped in new SkyDriveFile or SkyDriveFolder objects, and listed
 * children are built through CreateSkyDriveEntry. A folder that no longer exists lists as empty
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.SkyDrive
{
    class SkyDriveFolder : SkyDriveEntry, ICloudFolder, ICloudEntry, ICloudFolderCreateFileWrite
    {
        public SkyDriveFolder(File file, OAuth2Service oauth)
            : base(file, oauth)
        {
        }

        public SkyDriveFolder(string folderId, OAuth2Service oauth)
            : base(folderId, oauth)
        {
        }

        /// <summary>
        /// Adds NewFolder to the base entry's rights, which matches the CreateFolder method below.
        /// </summary>
        public override EntryCapability Capability
        {
            get { return base.Capability | EntryCapability.NewFolder; }
        }

        #region Implement IFolder

        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            Action<TaskCompletionSource<ICloudEntry[]>> taskCreator = tcs =>
            {
                SkyDriveAPI.List(_id, _oauth)
                .ContinueWith(task =>
                {
                    // The listing's outcome is mapped onto tcs by hand, so that one kind of
                    // failure can be turned into a result instead of an error.
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            FileList list = task.Result;
                            // One entry is built per returned item, in order, so an empty data
                            // array gives an empty result.
                            ICloudEntry[] items = new ICloudEntry[list.data.Length];
                            for (int i = 0; i < items.Length; i++)
                            {
                                items[i] = CreateSkyDriveEntry(list.data[i], _oauth);
                            }
                            tcs.TrySetResult(items);
                            break;
                        case TaskStatus.Faulted:
                            // CloudFileNotFoundException becomes a zero-length array. Any other
                            // inner exception faults the result directly, unwrapped from its
                            // AggregateException.
                            if (task.Exception.InnerException is CloudFileNotFoundException)
                            {//folder doesn't exist
                                tcs.TrySetResult(new ICloudEntry[0]);
                            }
                            else
                            {
                                tcs.TrySetException(task.Exception.InnerException);
                            }
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            };


            return Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]>(taskCreator);
        }
        #endregion

        #region Implement ICloudFolderCreateFileWrite

        /// <summary>
        /// Create file in folder
        /// </summary>
        /// <param name="name">file name</param>
        /// <returns>file metadata</returns>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty MemoryStream uploads a zero-byte file, and the returned id alone builds the
            // SkyDriveFile. If the upload faults, reading task.Result throws an
            // AggregateException, which faults the returned task.
            return SkyDriveAPI.Upload(name, _id, new MemoryStream(), _oauth)
                .ContinueWith<ICloudFile>(task =>
                {
                    string fileId = task.Result;
                    return new SkyDriveFile(fileId, _oauth);
                });
        }

        /// <summary>
        /// Create folder in folder
        /// </summary>
        /// <param name="name">folder name</param>
        /// <returns></returns>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            Action<TaskCompletionSource<ICloudFolder>> taskCreator = tcs =>
            {
                // The folder metadata returned by the API builds the new SkyDriveFolder.
                SkyDriveAPI.CreateFolder(name, _id, _oauth)
                .ContinueWithTCS(tcs, folder =>
                {
                    tcs.TrySetResult(new SkyDriveFolder(folder, _oauth));
                });
            };
            return Task<ICloudFolder>.Factory.StartNewTCS<ICloudFolder>(taskCreator);
        }

        /// <summary>
        /// Create file in folder
        /// </summary>
        /// <param name="name">new file name</param>
        /// <param name="length">content length</param>
        /// <param name="writeAction">use System.IO.Stream.WriteAsync() write data to the stream,  you don't have to close the stream</param>
        /// <returns></returns>
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            Action<TaskCompletionSource<ICloudFile>> taskCreator = (tcs) =>
            {
                // length and writeAction are passed straight to the upload; only the new file's id
                // comes back to build the result.
                SkyDriveAPI.Upload(name, _id, length, writeAction, _oauth)
                .ContinueWithTCS(tcs, (fileId) =>
                {
                    tcs.TrySetResult(new SkyDriveFile(fileId, _oauth));
                });
            };

            return Task<ICloudFile>.Factory.StartNewTCS<ICloudFile>(taskCreator);
        }
        #endregion
    }
}

/*
 * A SkyDrive cloud service that is also the OAuth2Service handed to every SkyDriveAPI call and to
 * every entry it creates. It reports fixed capabilities and limits. It maps known-folder keys to
 * the matching API calls and wraps the returned metadata in SkyDriveFolder. It turns user and
 * quota replies into CloudAccountInfo and CloudQuota. The trash operations are not supported and
 * throw NotSupportedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.SkyDrive
{
    class SkyDriveService : OAuth2Service, ICloudService
    {
        public SkyDriveService(IAuthHandler handler, OAuth2Config config)
            : base(handler, config)
        {
        }

        #region Implement ICloudService

        /// <summary>
        /// Names differing only in case are the same name, and a folder holds one entry per name.
        /// </summary>
        public CloudCapability GetCapability()
        {
            // IgnoreCase is the only CloudCapability flag reported.
            return CloudCapability.IgnoreCase;
        }

        /// <summary>
        /// SkyDrive keeps no trash this service can reach.
        /// </summary>
        public bool IsEmptyTrashSupport
        {
            get { return false; }
        }

        /// <summary>
        /// This flag and IsEmptyTrashSupport are both false, which matches EmptyTrash and
        /// GetTrashedItems. Those two methods throw NotSupportedException instead of returning a
        /// task.
        /// </summary>
        public bool SupportGetTrashedItems
        {
            get { return false; }
        }

        public Task EmptyTrash()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry[]> GetTrashedItems(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A single upload request takes at most 100 MB.
        /// </summary>
        public Task<long> GetMaxUploadSize()
        {
            // 100 × 1024 × 1024 = 104,857,600 bytes, returned as a task that has already
            // completed.
            return Task<long>.Factory.CompletedTask(100L * 1024 * 1024);
        }

        public string CloudServiceName
        {
            get { return "SkyDrive"; }
        }

        public KnownFolderKey SupportedFolders
        {
            get
            {
                // Root is not in this set, yet GetKnownFolder also accepts it.
                return KnownFolderKey.Share |
                       KnownFolderKey.MyDocuments |
                       KnownFolderKey.MyPhotos |
                       KnownFolderKey.PublicDocuments |
                       KnownFolderKey.CameraRoll;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            // If the request faults, reading task.Result throws inside the continuation, and the
            // returned task faults.
            return SkyDriveAPI.User(this)
                .ContinueWith<CloudAccountInfo>(task =>
                {
                    // The email is taken from the account address under the user's emails.
                    User user = task.Result;

                    return new CloudAccountInfo
                    {
                        userName = user.name,
                        email = user.emails.account,
                        userId = user.id,
                    };
                });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            Task<File> getFolder;
            // The API request starts here, before any task is returned. A key with no case throws
            // ArgumentOutOfRangeException at once, not as a faulted task.
            switch (key)
            {
                case KnownFolderKey.Root:
                    getFolder = SkyDriveAPI.Root(this);
                    break;
                case KnownFolderKey.Share:
                    getFolder = SkyDriveAPI.Shared(this);
                    break;
                case KnownFolderKey.MyDocuments:
                    getFolder = SkyDriveAPI.MyDocuments(this);
                    break;
                case KnownFolderKey.MyPhotos:
                    getFolder = SkyDriveAPI.MyPhotos(this);
                    break;
                case KnownFolderKey.PublicDocuments:
                    getFolder = SkyDriveAPI.PublicDocuments(this);
                    break;
                case KnownFolderKey.CameraRoll:
                    getFolder = SkyDriveAPI.CameraRoll(this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            Action<TaskCompletionSource<ICloudFolder>> taskCreator = tcs =>
            {
                getFolder
                .ContinueWithTCS(tcs, file =>
                {
                    // this is passed as the OAuth2Service the folder uses for its later calls.
                    tcs.TrySetResult(new SkyDriveFolder(file, this));
                });
            };
            return Task<ICloudFolder>.Factory.StartNewTCS<ICloudFolder>(taskCreator);
        }

        /// <summary>
        /// No request is made: the entry is built from the id alone, and filename is not passed on.
        /// </summary>
        public ICloudFile GetFileById(string fileId, string filename)
        {
            return new SkyDriveFile(fileId, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername)
        {
            return new SkyDriveFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            // The API's available and quota fields become available and total.
            // ExecuteSynchronously runs this mapping on the thread that completes the request.
            return SkyDriveAPI.Quota(this)
                .ContinueWith<CloudQuota>(task =>
                {
                    Quota quota = task.Result;

                    return new CloudQuota
                    {
                        available = quota.available,
                        total = quota.quota,
                    };
                }, TaskContinuationOptions.ExecuteSynchronously);
        }

        #endregion
    }
}

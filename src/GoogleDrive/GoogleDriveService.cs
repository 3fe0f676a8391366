/*
 * Fits Google Drive to the common cloud service contract on top of OAuth2Service, which does the
 * sign-in and keeps the tokens; the two overrides supply Google's revoke call and its extra
 * authorize parameter. Account info and quota each come from one GoogleDriveAPI call whose reply
 * fills a new record. Known folders and lookups by id only build GoogleDriveFolder or
 * GoogleDriveFile objects, with no request, and the trash listing reuses the folder listing under
 * the Trash key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

using WZSecString = SecureStringOperations.WZSecString;

namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveService : OAuth2Service, ICloudService
    {
        public GoogleDriveService(IAuthHandler handler, OAuth2Config config)
            : base(handler, config)
        {
        }

        /// <summary>
        /// Only the refresh token is sent; clientId and secret go unused. OAuth2Service.Logout
        /// calls this only when a token is kept, and clears the tokens even when this fails.
        /// </summary>
        protected override Task RevokeRefreshToken(string clientId, WZSecString secret, WZSecString refreshToken)
        {
            return GoogleDriveOAuth2.RevokeRefreshToken(refreshToken.ToString());
        }

        /// <summary>
        /// OAuth2Service.GetAuthenticateRequestURL appends this to the authorize URL.
        /// </summary>
        protected override string GetExtraAuthParam()
        {
            return GoogleDriveOAuth2.ExtraAuthParam;
        }

        #region Implement ICloudService

        /// <summary>
        /// Find queries by title, and a folder may hold several entries of one name.
        /// </summary>
        public CloudCapability GetCapability()
        {
            return CloudCapability.FindFile | CloudCapability.DuplicateFile;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Root | KnownFolderKey.Share | KnownFolderKey.Trash; }
        }

        /// <summary>
        /// The trashed items can be listed, but no call here empties the trash.
        /// </summary>
        public bool IsEmptyTrashSupport
        {
            get { return false; }
        }

        public bool SupportGetTrashedItems
        {
            get { return true; }
        }

        /// <summary>
        /// Throws at the call instead of returning a faulted task, so callers should check
        /// IsEmptyTrashSupport first.
        /// </summary>
        public Task EmptyTrash()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry[]> GetTrashedItems(CancellationToken cancellationToken = default(CancellationToken))
        {
            return new GoogleDriveFolder("root", KnownFolderKey.Trash, this).List(cancellationToken);
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.GetUser(this).ContinueWithTCS(tcs, user =>
                {
                    // displayName is left null.
                    tcs.SetResult(new CloudAccountInfo
                    {
                        userName = user.name,
                        email = user.email,
                        userId = user.id,
                    });
                });
            });
        }

        /// <summary>
        /// Root is the folder with id "root"; Share and Trash are views on it that the folder
        /// lists through the key-filtered query.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            switch (key)
            {
                case KnownFolderKey.Root:
                case KnownFolderKey.Share:
                case KnownFolderKey.Trash:
                    // All three keys share the id "root" and differ only in the key the folder
                    // lists with; the task is already complete.
                    return Task<ICloudFolder>.Factory.CompletedTask(new GoogleDriveFolder("root", key, this));
                default:
                    // Any other key throws at the call, not as a faulted task.
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
        }

        public ICloudFile GetFileById(string fileId, string filename)
        {
            // The filename argument is not used; the entry holds only the id.
            return new GoogleDriveFile(fileId, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername)
        {
            return new GoogleDriveFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.GetAbout(this).ContinueWithTCS(tcs, about =>
                {
                    // available is derived, e.g. a total of 15 GB with 4 GB used gives 11 GB; it
                    // goes negative if used exceeds total.
                    tcs.SetResult(new CloudQuota
                    {
                        total = about.quotaBytesTotal,
                        used = about.quotaBytesUsed,
                        available = about.quotaBytesTotal - about.quotaBytesUsed,
                    });
                });
            });
        }

        /// <summary>
        /// Drive takes files of up to 10 GB.
        /// </summary>
        public Task<long> GetMaxUploadSize()
        {
            // 10 × 1024³ = 10,737,418,240 bytes; the 10L literal makes the product a long, so it
            // cannot overflow int.
            return Task<long>.Factory.CompletedTask(10L * 1024 * 1024 * 1024);
        }

        #endregion
    }
}

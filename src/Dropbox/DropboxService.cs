/*
 * Dropbox service object that is also the OAuth session, so it passes itself as the oauth argument
 * to each entry it creates and to each API call. It reports case-insensitive paths, only the Root
 * known folder and no trash support. Account info and quota each come from one AccountInfo
 * request. Entries come either from GetKnownFolder, which returns the root as the empty path, or
 * from GetFileById and GetFolderById, which take the id as a Dropbox path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Dropbox
{
    internal class DropboxService : OAuth.OAuthService, ICloudService
    {
        /// <summary>
        /// A null locale or callbackLang is passed on as null; otherwise they become "locale=xx"
        /// and "?provider=Dropbox&amp;lang=xx".
        /// </summary>
        public DropboxService(IAuthHandler handler, OAuth.OAuthConfig config, string locale, string callbackLang)
                : base(handler, config, locale != null ? "locale=" + locale : null, callbackLang != null ? "?provider=Dropbox&lang=" + callbackLang : null)
        {
        }

        #region ICloudService Members

        public CloudCapability GetCapability()
        {
            // Paths are compared ignoring case.
            return CloudCapability.IgnoreCase;
        }

        public KnownFolderKey SupportedFolders
        {
            // Only Root, the one key GetKnownFolder below returns a folder for.
            get { return KnownFolderKey.Root; }
        }

        // The store has no trash.
        public bool IsEmptyTrashSupport
        {
            get { return false; }
        }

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

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            // If AccountInfo faults, reading task.Result throws an AggregateException inside the
            // continuation, so the returned task faults with it. Email is always empty.
            return DropboxAPI.AccountInfo(this).ContinueWith<CloudAccountInfo>((task) =>
                {
                    return new CloudAccountInfo
                    {
                        userName = task.Result.displayName,
                        email = String.Empty
                    };
                }, TaskContinuationOptions.ExecuteSynchronously);
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;
            switch (key)
            {
                case KnownFolderKey.Root:
                    folder = new DropboxFolder(String.Empty, this);
                    break;
                case KnownFolderKey.MyDocuments:
                    throw new NotImplementedException();
                case KnownFolderKey.MyPhotos:
                    throw new NotImplementedException();
                case KnownFolderKey.PublicDocuments:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(string fileId, string filename)
        {
            // The id is used directly as the path, so it has to be a Dropbox path such as
            // "/a/b.txt", or "" for the root.
            return new DropboxFile(fileId, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername)
        {
            return new DropboxFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.AccountInfo(this)
                    .ContinueWithTCS(tcs, (info) =>
                {
                    // Free space is the quota minus normal and shared use: a quota of 2048 with
                    // normal 500 and shared 100 gives 1448 available.
                    var quota = info.quotaInfo;
                    tcs.SetResult(new CloudQuota
                    {
                        available = quota.quota - quota.normal - quota.shared,
                        total = quota.quota
                    });
                });
            });
        }

        /// <summary>
        /// files_put takes at most 150 MB.
        /// </summary>
        public Task<long> GetMaxUploadSize()
        {
            // 150 * 1024 * 1024 = 157286400 bytes.
            return Task<long>.Factory.CompletedTask(150L * 1024 * 1024);
        }

        #endregion
    }
}

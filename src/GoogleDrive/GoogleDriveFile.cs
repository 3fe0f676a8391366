using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    /// <summary>
    /// Drive file entry. Hosted documents get an office extension added to their name and are
    /// downloaded through an export link.
    /// </summary>
    class GoogleDriveFile : GoogleDriveEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite
    {
        protected long _fileSize;

        protected Uri _downloadURL;

        protected string _mimeType;

        protected GoogleDriveDocExportLinksConfig _googleDocExportLinksConfig;

        protected File Fileinfo
        {
            get { return _file; }
        }

        public GoogleDriveFile(File file, string parentId, OAuth2Service oauth)
            : base(file, parentId, oauth)
        {
            _fileSize = file.fileSize;
            _downloadURL = file.downloadUrl;
            _mimeType = file.mimeType;
            //Construct export config for google doc file
            _googleDocExportLinksConfig = new GoogleDriveDocExportLinksConfig(file.exportLinks);
            // This must run after _mimeType is set, because the MIME type decides whether an
            // extension is added to _name.
            AdjustExtForGoogleDocs();
        }

        public GoogleDriveFile(File file, GoogleDriveFolder parentFolder, string parentId, OAuth2Service oauth)
            : this(file, parentId, oauth)
        {
            _parentFolder = parentFolder;
        }

        public GoogleDriveFile(File file, string parentId, OAuth2Service oauth, KnownFolderKey key)
            : this(file, parentId, oauth)
        {
            _parentFolderkey = key;
        }

        public GoogleDriveFile(string fileId, string parentId, OAuth2Service oauth)
            : base(fileId, parentId, oauth)
        {
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        /// <summary>
        /// Refreshes the size and the download URL on top of the base fields, and adds the export
        /// extension to the name again, as the constructor does. _mimeType and the export config
        /// keep the values set at construction; an entry built from an id takes them from its
        /// first load.
        /// </summary>
        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            _fileSize = file.fileSize;
            _downloadURL = file.downloadUrl;
            if (_googleDocExportLinksConfig == null)
            {
                _mimeType = file.mimeType;
                _googleDocExportLinksConfig = new GoogleDriveDocExportLinksConfig(file.exportLinks);
            }
            AdjustExtForGoogleDocs();
        }

        /// <summary>
        /// A byte range (rangeSize != -1) is asked for with a Range header; -1 reads the whole file.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {           
            
            string downloadUrl = GetDownloadUrl();
            return GoogleDriveAPI.Download(downloadUrl, readAction, _oauth, rangeOffset, rangeSize);
        }

        /// <summary>
        /// Order of preference: the URL from the last load, then the one in the original metadata,
        /// then the first export link for a hosted document type. Returns null when none applies.
        /// </summary>
        private string GetDownloadUrl()
        {
            string url = null;

            if (_downloadURL != null)
            {
                url = _downloadURL.ToString();
            }
            else if (_file.downloadUrl != null)
            {
                url = _file.downloadUrl.ToString();
            }
            else if (_googleDocExportLinksConfig.ValidateMimeType(_mimeType))
            {
                url = _googleDocExportLinksConfig.GetDownloadUrlForGoogleDoc(_mimeType);
            }

            return url;
        }

        /// <summary>
        /// In GoogleDrive, Google Doc file dose not has extension, adjust it to normal office extension
        /// </summary>
        private void AdjustExtForGoogleDocs()
        {
            if (_googleDocExportLinksConfig.ValidateMimeType(_mimeType))
            {
                string ext = _googleDocExportLinksConfig.GetDocumentType(_mimeType);

                // Example: a hosted document titled "Report" becomes "Report.doc", from the first
                // export type listed for its MIME type.
                _name = _name + "." + ext;
            }
        }

        /// <summary>
        /// write the raw binary data to the file.
        /// for GoogleDoc or GoogleSheet, the content will be converted to new Document or Sheet
        /// call Load() again to get the new Document or Sheet metadata
        /// </summary>
        /// <param name="length"></param>
        /// <param name="writeAction"></param>
        /// <returns></returns>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            // _loaded is cleared before the upload's outcome is passed to tcs, so callers must
            // Load() again to see the new metadata.
            Action<TaskCompletionSource<ICloudFile>> taskCreator = (tcs) =>
            {
                GoogleDriveAPI.Upload(Id, length, writeAction, _oauth)
                .ContinueWithTCSTask(tcs, (task) =>
                {
                    _loaded = false;
                    task.ContinueWithTCS(tcs, file => tcs.SetResult(this));
                });
            };

            return Task<ICloudFile>.Factory.StartNewTCS(taskCreator);
        }
    }
}

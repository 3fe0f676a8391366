using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.SkyDrive
{
    /// <summary>
    /// A file entry; its content is read and written through the item's content address.
    /// </summary>
    class SkyDriveFile : SkyDriveEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite
    {
        /// <summary>
        /// Zero until metadata is loaded.
        /// </summary>
        protected long _fileSize;

        public SkyDriveFile(File file, OAuth2Service oauth)
            : base(file, oauth)
        {
        }

        public SkyDriveFile(string fileId, OAuth2Service oauth)
            : base(fileId, oauth)
        {
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            _fileSize = file.size;
        }

        /// <summary>
        /// A rangeSize of -1 reads the whole file; otherwise only that many bytes from rangeOffset
        /// are requested.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            return SkyDriveAPI.Download(_id, readAction, _oauth, rangeOffset, rangeSize);
        }

        /// <summary>
        /// Replaces the content; the returned file is this one, marked unloaded so that Load reads
        /// the new size.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                SkyDriveAPI.Upload(_id, length, writeAction, _oauth)
                    .ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.SetResult(this);
                });
            });
        }
    }
}

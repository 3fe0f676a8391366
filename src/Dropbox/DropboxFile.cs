/*
 * Represents one Dropbox file whose size comes from loaded metadata; reads fetch a byte range
 * through a download call, and writes upload through an upload call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
	internal class DropboxFile : DropboxEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite
	{
		private long _fileSize;

		public DropboxFile(string path, OAuthService oauth) : base(path, oauth) { }

		public DropboxFile(File file, OAuthService oauth) : base(file, oauth) { }

		public long FileSize
		{
			get { return _fileSize; }
		}

		protected override void OnLoad(File file)
		{
			base.OnLoad(file);
			// Refreshed on every load; before any load it stays at the default of zero.
			_fileSize = file.bytes;
		}

		public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
		{
			return DropboxAPI.Download(_path, readAction, _oauth, rangeOffset, rangeSize);
		}

		public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			// The result is a new DropboxFile built from the File the upload yields, so this
			// instance keeps its old size.
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
				DropboxAPI.Upload(_path, length, writeAction, _oauth)
					.ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFile(file, _oauth))));
		}
	}
}

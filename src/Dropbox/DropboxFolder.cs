using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
	/// <summary>
	/// A folder; children are addressed as this folder's path + "/" + name.
	/// </summary>
	internal class DropboxFolder : DropboxEntry, ICloudFolder, ICloudFolderCreateFileWrite
	{
		public DropboxFolder(string path, OAuthService oauth) : base(path, oauth) { }

		public DropboxFolder(File file, OAuthService oauth) : base(file, oauth) { }

		/// <summary>
		/// The entries come from the contents of the folder's metadata, asked for without a hash.
		/// </summary>
		public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
				DropboxAPI.Metadata(_path, null, _oauth).ContinueWithTCS(tcs, file =>
				{
					var items = new ICloudEntry[file.contents.Length];
					for (int i = 0; i < items.Length; i++)
						items[i] = CreateDropBoxEntry(file.contents[i], _oauth);
					tcs.SetResult(items);
				}));
		}

		public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
				DropboxAPI.CreateFolder(_path + "/" + name, _oauth)
					.ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFolder(file, _oauth))));
		}

		/// <summary>
		/// An empty file is an upload of no bytes.
		/// </summary>
		public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
		{
			return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
		}

		public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
				DropboxAPI.Upload(_path + "/" + name, length, writeAction, _oauth)
					.ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFile(file, _oauth))));
		}
	}
}

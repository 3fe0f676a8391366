/*
 * Declares three ways to create a named file in a folder. The first uploads from a stream and
 * takes optional resumable data, the external variant uploads without that data, and the write
 * variant takes a callback plus a length given up front.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolderCreateFileUpload
    {
        Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    public interface ICloudFolderCreateFileUploadExternal
    {
        Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface ICloudFolderCreateFileWrite
    {
        Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }
}

/*
 * Declares streamed transfer contracts: a ranged download into a caller stream and an upload from
 * one, each reporting progress as a long through an Action. The External pair omits both the range
 * and the resumable data.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileDownloadUpload
    {
        Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress);

        Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null);
    }

    public interface ICloudFileDownloadUploadExternal
    {
        Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);

        Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }
}

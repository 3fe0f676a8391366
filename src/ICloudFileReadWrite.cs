/*
 * Streams file content through callbacks that take a long and a Stream; each callback returns a
 * Task, so it can await I/O.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileReadWrite
    {
        Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken);

        Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken);
    }
}

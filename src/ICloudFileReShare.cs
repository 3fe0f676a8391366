/*
 * Maps a given share URI to a re-share URI asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFileReShare
    {
        Task<Uri> GetReShareUri(Uri uri);
    }
}

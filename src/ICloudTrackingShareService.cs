/*
 * Returns a URI for a shared file from its URI and metadata, with times passed as strings.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudTrackingShareService
    {
        Task<Uri> TrackingShared(Uri uri,
            string authId, string fileId, string createdTime, string modifiedTime,
            string name, long size, string appName, string typeName);
    }
}

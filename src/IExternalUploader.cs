/*
 * Configures an upload through a write-only Method, authorization, credentials and headers. It
 * then sets a stream or multipart body with progress reporting and reads the reply through
 * GetResponseStreamAsync.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IExternalUploader
    {
        string Method { set; }

        void SetAuthorization(string auth);

        void SetCredential(string resource, string userName, string password);

        void SetHeader(string header, string value);

        Task SetStreamBody(Stream stream, CancellationToken cancellationToken, System.Action<long> progress);

        Task SetMultipart(ExternalContentPart[] parts, CancellationToken cancellationToken, System.Action<long> progress);

        Task<Stream> GetResponseStreamAsync(CancellationToken cancellationToken);
    }
}

/*
 * Downloads into a caller stream and reports progress as a long. Authorization, or a credential
 * with a plain or secure password, is supplied through the Set methods.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IExternalDownloader
    {
        void SetAuthorization(string auth);

        void SetCredential(string resource, string userName, string password);

        void SetCredentialSecure(string resource, string userName, SecureStringOperations.WZSecString password);

        Task DownloadToStreamAsync(Stream stream, CancellationToken cancellationToken, System.Action<long> progress);
    }
}

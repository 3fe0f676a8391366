/*
 * Offers a try-variant of share-data acquisition that requires a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{

    public interface ICancelAuthhandler
    {
        Task<IShareData> TryAcquireShareData(bool lockExclusive, CancellationToken cancellationToken);
    }

}

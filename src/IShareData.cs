/*
 * Holds shared byte data behind an exclusive lock. LockExclusive completes with a bool and pairs
 * with UnlockExclusive, and the object is IDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IShareData : IDisposable
    {
        byte[] Data { get; set; }

        Task<bool> LockExclusive(CancellationToken cancellationToken = default(CancellationToken));

        void UnlockExclusive();
    }
}

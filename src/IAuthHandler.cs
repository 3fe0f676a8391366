/*
 * Declares the sign-in host contract. Callers read SupportedWebAuthenticationMode, then run a
 * browser flow, a local callback listener or a login dialog, and each completes with a string or
 * secure-string result. The handler also holds the refresh token in plain and secure form and
 * hands out share data for encryption.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Each mode is its own bit, so modes combine by OR; EmbedURL | Silent is 0x11.
    /// </summary>
    [Flags]
    public enum WebAuthenticationMode
    {
        EmbedURL = 0x1,
        EmbedTitle = 0x2,
        External = 0x4,
        LocalCallback = 0x8,
        Silent = 0x10,
    }

    public interface IAuthHandler
    {
        WebAuthenticationMode SupportedWebAuthenticationMode { get; }

        // local listener
        Task<string> RunLocalCallbackServer(Uri callback, CancellationToken cancellationToken, out Uri local);

        /// <summary>
        /// As in the overload above, local is an out parameter, which C# forbids on async methods,
        /// so implementations must build and return the Task without the async keyword.
        /// </summary>
        Task<string> RunLocalCallbackServer(Uri callback, CancellationToken cancellationToken, out Uri local, int localPort);

        // general web auth
        Task<string> WebAuthenticate(Uri request, Uri callback, int width, int height, WebAuthenticationMode mode, CancellationToken cancellationToken = default(CancellationToken), string title = null, IntPtr owner = default(IntPtr));

        Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction);

        Task<SecureStringOperations.WZSecString> DialogAuthenticateSecure(Func<SecureStringOperations.WZSecString[], CancellationToken, Task<SecureStringOperations.WZSecString>> loginAction);

        string RefreshToken { get; set; }

        SecureStringOperations.WZSecString SecureRefreshToken { get; set; }

        // for encrypt/decrypt
        Task<IShareData> AcquireShareData(bool lockExclusive, CancellationToken cancellationToken = default(CancellationToken));
    }
}

// Stands in for the caller's sign-in window (IAuthHandler): instead of showing the authorize page
// to a user, it requests the page once, as a user who allows access would, and hands back the
// address the sign-in service sends the browser to. It also keeps the refresh token, as a caller does.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SecureStringOperations;

namespace CloudStorageService.Stubs
{
    public sealed class StubAuthHandler : IAuthHandler
    {
        private int _windowCount;

        /// <summary>
        /// How many times the sign-in window was asked for.
        /// </summary>
        public int WindowCount
        {
            get { return _windowCount; }
        }

        public WebAuthenticationMode SupportedWebAuthenticationMode
        {
            get { return WebAuthenticationMode.EmbedURL; }
        }

        public string RefreshToken { get; set; }

        public WZSecString SecureRefreshToken { get; set; }

        /// <summary>
        /// Follows the authorize URL one step and returns where it redirects to (the callback URL
        /// with the code, the error or the OAuth 1 token).
        /// </summary>
        public Task<string> WebAuthenticate(Uri request, Uri callback, int width, int height, WebAuthenticationMode mode, CancellationToken cancellationToken = default(CancellationToken), string title = null, IntPtr owner = default(IntPtr))
        {
            Interlocked.Increment(ref _windowCount);
            return Task.Run(() =>
            {
                var req = (HttpWebRequest)WebRequest.Create(request);
                req.AllowAutoRedirect = false;
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                {
                    string location = response.Headers[HttpResponseHeader.Location];
                    if (location == null)
                        throw new InvalidOperationException("The sign-in page answered " + (int)response.StatusCode + " without a redirect.");
                    return location;
                }
            }, cancellationToken);
        }

        public Task<string> RunLocalCallbackServer(Uri callback, CancellationToken cancellationToken, out Uri local)
        {
            throw new NotSupportedException();
        }

        public Task<string> RunLocalCallbackServer(Uri callback, CancellationToken cancellationToken, out Uri local, int localPort)
        {
            throw new NotSupportedException();
        }

        public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            throw new NotSupportedException();
        }

        public Task<WZSecString> DialogAuthenticateSecure(Func<WZSecString[], CancellationToken, Task<WZSecString>> loginAction)
        {
            throw new NotSupportedException();
        }

        public Task<IShareData> AcquireShareData(bool lockExclusive, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Checks the OAuth 2 sign-in flow through the Google Drive and SkyDrive clients and a
 * StubAuthHandler, which counts sign-in windows and holds the kept refresh token. One test follows
 * a first sign-in with a window, a second sign-in from the kept token, and sign-out. The others
 * cover an access token that expires before a request, a denied authorization, and a refused
 * refresh token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.Stubs;
using Xunit;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// The OAuth 2 sign-in of OAuth2Service, through Google Drive's client and the stubs.
    /// </summary>
    public class OAuth2SignInTests
    {
        readonly StubServer _server = StubServer.Start();

        [Fact]
        public async Task SignInThenFromKeptRefreshTokenThenSignOut()
        {
            var handler = new StubAuthHandler();
            await CloudServiceFactory.GoogleDrive(handler).Login();
            // The first Login opens one window and leaves a non-empty refresh token in the
            // handler.
            Assert.Equal(1, handler.WindowCount);
            Assert.False(handler.SecureRefreshToken.IsEmpty);

            // A second service shares the same handler, so its Login uses the kept refresh token
            // and the window count stays at 1.
            var again = CloudServiceFactory.GoogleDrive(handler);
            await again.Login();
            Assert.Equal(1, handler.WindowCount);
            Assert.NotNull((await again.GetAccountInfo()).email);

            await again.Logout();
            // Logout clears the handler's token, and a later request throws
            // CloudUnauthorizedAccessException.
            Assert.Null(handler.SecureRefreshToken);
            await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => again.GetAccountInfo());
        }

        [Fact]
        public async Task ExpiredAccessTokenIsRefreshedBeforeARequest()
        {
            var handler = new StubAuthHandler();
            var service = CloudServiceFactory.GoogleDrive(handler);
            // Tokens issued now last 1 second; the finally block restores 3600 even if Login
            // throws, so later sign-ins get the usual lifetime.
            _server.SignIn.ExpiresIn = 1;
            try
            {
                await service.Login();
            }
            finally
            {
                _server.SignIn.ExpiresIn = 3600;
            }
            // Sleeping 1.5 seconds outlasts the 1-second token, so the next request only succeeds
            // if the client refreshes first, and it does so without a new window.
            Thread.Sleep(1500);
            Assert.NotNull((await service.GetAccountInfo()).email);
            Assert.Equal(1, handler.WindowCount);
        }

        [Fact]
        public async Task DeniedSignInIsCancellation()
        {
            var handler = new StubAuthHandler();
            // A denied authorization surfaces as OperationCanceledException or a subclass of it,
            // and no refresh token is stored.
            _server.SignIn.DenyNextAuthorize = true;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CloudServiceFactory.SkyDrive(handler).Login());
            Assert.Null(handler.SecureRefreshToken);
        }

        [Fact]
        public async Task RefusedRefreshFallsBackToTheWindow()
        {
            var handler = new StubAuthHandler();
            await CloudServiceFactory.SkyDrive(handler).Login();
            // Revoking every grant makes the kept refresh token fail, so the next Login opens a
            // second window and still signs in.
            _server.SignIn.RevokeAll();
            var service = CloudServiceFactory.SkyDrive(handler);
            await service.Login();
            Assert.Equal(2, handler.WindowCount);
            Assert.NotNull((await service.GetAccountInfo()).userId);
        }
    }
}

/*
 * Builds the Google OAuth 2.0 configuration with email, profile and Drive scopes. Also revokes a
 * refresh token with one request to the revoke endpoint.
 */
using System;
using System.Threading.Tasks;
using System.Net;

namespace CloudStorageService.GoogleDrive
{
    static class GoogleDriveOAuth2
    {
        #region OAuth2 Parameters

        const string AuthURL = "https://accounts.google.com/o/oauth2/auth";
        const string TokenURL = "https://accounts.google.com/o/oauth2/token";

        const string EmailScope = "https://www.googleapis.com/auth/userinfo.email";
        const string ProfileScope = "https://www.googleapis.com/auth/userinfo.profile";

        /// <summary>
        /// Asks for offline access, which makes Google issue a refresh token, and forces the
        /// consent prompt each time.
        /// </summary>
        internal const string ExtraAuthParam = "&access_type=offline&approval_prompt=force";
        #endregion

        public static OAuth2.OAuth2Config CreateConfig(string clientId, string secret, string callbackURL)
        {
            return new OAuth2.OAuth2Config(AuthURL, TokenURL, null, callbackURL, clientId, SecureStringOperations.WZSecString.ToWZSecString(secret),
                new[] { EmailScope, ProfileScope, 
                        GoogleDriveAPI.AllScope }
                        , 630, 470, false);
        }
        
        public static Task RevokeRefreshToken(string refreshToken)
        {
            // The token is escaped with Uri.EscapeDataString so that characters such as '/' or '+'
            // survive in the query.
            var req = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/revoke?token=" + Uri.EscapeDataString(refreshToken));
            return Task.Factory.StartNewTCS((tcs) =>
            {
                PortableExtension.GetResponseAsync(req)
                   .ContinueWithTCS(tcs, (resp) =>
                   {
                       // The body is not read; the response is only disposed and the task
                       // completes.
                       resp.Dispose();
                       tcs.SetResult();
                   });
            });
        }
    }
}

/*
 * Builds the OAuth 1.0 configuration for Dropbox from fixed request-token, authorize, access-token
 * and deny URLs, together with the caller's app key, secret and callback URL; the two numbers are
 * passed through as they are.
 */
namespace CloudStorageService.Dropbox
{
    static class DropboxOAuth
    {
        #region OAuth Parameters

        const string RequestURL = "https://api.dropbox.com/1/oauth/request_token";
        const string AuthURL = "https://www.dropbox.com/1/oauth/authorize";
        const string AccessURL = "https://api.dropbox.com/1/oauth/access_token";
        const string DenyURL = "https://www.dropbox.com/home";

        #endregion

        public static OAuth.OAuthConfig CreateConfig(string key, string secret, string callbackURL)
        {
            return new OAuth.OAuthConfig(RequestURL, AuthURL, AccessURL, callbackURL, DenyURL, key, secret, 1000, 920);
        }        
    }
}

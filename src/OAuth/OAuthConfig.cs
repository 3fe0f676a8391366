using SecureStringOperations;

namespace CloudStorageService.OAuth
{
    /// <summary>
    /// Endpoints and consumer credentials of an OAuth 1.0a provider, with the size of the sign-in
    /// window. denyURL is the page the provider sends the user to on refusal.
    /// </summary>
    public class OAuthConfig
    {
        public readonly string requestURL;
        public readonly string authURL;
        public readonly string accessURL;
        public readonly string callbackURL;
        public readonly string denyURL;
        public readonly string key;
        public readonly WZSecString secret;
        public readonly int width;
        public readonly int height;

        public OAuthConfig(string requestURL, string authURL, string accessURL, string callbackURL, string denyURL, string key, string secret, int width, int height)
        {
            this.requestURL = requestURL;
            this.authURL = authURL;
            this.accessURL = accessURL;
            this.callbackURL = callbackURL;
            this.denyURL = denyURL;
            this.key = key;
            this.secret = WZSecString.ToWZSecString(secret);
            this.width = width;
            this.height = height;
        }
    }
}

/*
 * Internal OAuth token pair made of a plain token string and a SecureString secret.
 */
using System.Security;

namespace CloudStorageService.OAuth
{
    struct OAuthToken
    {
        public SecureString secret;
        public string token;
    }
}

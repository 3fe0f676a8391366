/*
 * Holds the fixed settings for one OAuth 2.0 provider in read-only fields. The three constructors
 * chain into one another: the first sets scope to empty and localPort to -1, the second joins a
 * scope array into the single space-separated string the authorize URL expects, and the third adds
 * localPort.
 */
using System.Text;
using SecureStringOperations;

namespace CloudStorageService.OAuth2
{
    public class OAuth2Config
    {
        /// <summary>
        /// The standard out-of-band redirect value for clients that cannot receive a redirect.
        /// </summary>
        public const string OOB = "urn:ietf:wg:oauth:2.0:oob";

        public readonly string authURL;
        public readonly string tokenURL;
        public readonly string oobURL;
        public readonly string callbackURL;
        public readonly string clientId;
        /// <summary>
        /// The client secret is kept as a WZSecString so it can be placed into token requests
        /// without a plain string copy.
        /// </summary>
        public readonly WZSecString secret;
        public readonly string scope;
        public readonly int width;
        public readonly int height;
        public readonly bool external;
        /// <summary>
        /// Stays at -1 unless the constructor that takes localPort is used.
        /// </summary>
        public readonly int localPort;

        public OAuth2Config(string authURL, string tokenURL, string oobURL, string callbackURL, string clientId, WZSecString secret, int width, int height, bool external)
        {
            this.authURL = authURL;
            this.tokenURL = tokenURL;
            this.oobURL = oobURL;
            this.callbackURL = callbackURL;
            this.clientId = clientId;
            this.secret = secret;
            this.scope = string.Empty;
            localPort = -1;
            this.width = width;
            this.height = height;
            this.external = external;
        }

        public OAuth2Config(string authURL, string tokenURL, string oobURL, string callbackURL, string clientId, WZSecString secret, string[] scopes, int width, int height, bool external)
            : this(authURL, tokenURL, oobURL, callbackURL, clientId, secret, width, height, external)
        {
            // A null scopes array leaves scope as the empty string set by the chained constructor.
            if (scopes != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string scope in scopes)
                {
                    sb.Append(scope);
                    sb.Append(' ');
                }
                // Drops the trailing space left by the loop. For example, ["a","b"] builds "a b "
                // and becomes "a b", while an empty array gives "".
                this.scope = sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
            }
        }

        public OAuth2Config(string authURL, string tokenURL, string oobURL, string callbackURL, string clientId, WZSecString secret, string[] scopes, int width, int height, bool external, int localPort)
            : this(authURL, tokenURL, oobURL, callbackURL, clientId, secret, scopes, width, height, external)
        {
            this.localPort = localPort;
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using SecureStringOperations;

namespace CloudStorageService.OAuth
{
    /// <summary>
    /// OAuth 1.0a sign-in: a request token, the handler's window on the authorize page, then the
    /// access token, which the handler keeps (RefreshToken / SecureRefreshToken) for the next Login.
    /// CreateHttp signs each API request with the PLAINTEXT method, meant for https.
    /// </summary>
    public class OAuthService
    {
        public OAuthService(IAuthHandler authHandler, OAuthConfig config, string authParam, string callbackParam)
        {
            _authHandler = authHandler;
            _config = config;
            _authParam = authParam;
            _callbackParam = callbackParam;
        }

        public Task Login()
        {
            // An access token the handler kept from an earlier Login is used as it is, without the window.
            string keptToken = _authHandler.RefreshToken;
            WZSecString keptSecret = _authHandler.SecureRefreshToken;
            if (!string.IsNullOrEmpty(keptToken) && keptSecret != null && !keptSecret.IsEmpty)
            {
                _accessToken = new OAuthToken { token = keptToken, secret = keptSecret.ToSecureString().Copy() };
                return Task.Factory.CompletedTask();
            }

            string callback = _config.callbackURL + _callbackParam;
            return Task.Factory.StartNewTCS(tcs =>
            {
                GetToken(_config.requestURL, new OAuthToken(), "oauth_callback", callback).ContinueWithTCS(tcs, requestToken =>
                {
                    var uri = new Uri(string.Format("{0}?oauth_token={1}&oauth_callback={2}{3}", _config.authURL,
                        Uri.EscapeDataString(requestToken.token), Uri.EscapeDataString(callback), _authParam != null ? "&" + _authParam : null));
                    _authHandler.WebAuthenticate(uri, new Uri(callback), _config.width, _config.height, WebAuthenticationMode.EmbedURL)
                        .ContinueWithTCS(tcs, authData =>
                    {
                        // A return to the deny page, or one without a token, means the user declined.
                        var query = authData.StartsWith(_config.denyURL, StringComparison.OrdinalIgnoreCase) ? null : new Uri(authData).GetQueryData();
                        string authorizedToken, verifier;
                        if (query == null || !query.TryGetValue("oauth_token", out authorizedToken))
                        {
                            tcs.SetCanceled();
                            return;
                        }
                        query.TryGetValue("oauth_verifier", out verifier);
                        requestToken.token = authorizedToken;
                        GetToken(_config.accessURL, requestToken, "oauth_verifier", verifier).ContinueWithTCS(tcs, accessToken =>
                        {
                            _accessToken = accessToken;
                            _authHandler.RefreshToken = accessToken.token;
                            _authHandler.SecureRefreshToken = new WZSecString(accessToken.secret.Copy());
                            tcs.SetResult();
                        });
                    });
                });
            });
        }

        public Task Logout()
        {
            _accessToken = new OAuthToken();
            _authHandler.RefreshToken = null;
            _authHandler.SecureRefreshToken = null;
            return Task.Factory.CompletedTask();
        }

        /// <summary>
        /// The request carries the Authorization header for the consumer key and the access token.
        /// </summary>
        public HttpWebRequest CreateHttp(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(new Uri(url));
            req.Headers[HttpRequestHeader.Authorization] = GetAuthorizationHeader(_accessToken, null);
            return req;
        }

        /// <summary>
        /// POSTs to a token endpoint; the reply is form encoded ("oauth_token_secret=..&amp;oauth_token=..").
        /// </summary>
        private Task<OAuthToken> GetToken(string url, OAuthToken token, string paramName, string paramValue)
        {
            var req = (HttpWebRequest)WebRequest.Create(new Uri(url));
            req.Method = "POST";
            req.Headers[HttpRequestHeader.Authorization] = GetAuthorizationHeader(token,
                paramValue != null ? string.Format(", {0}=\"{1}\"", paramName, Uri.EscapeDataString(paramValue)) : null);
            string reply = null;
            return Task<OAuthToken>.Factory.StartNewTCS(tcs =>
            {
                req.SetStringBody(string.Empty).ContinueWithTCS(tcs, () =>
                    req.GetStreamResponse((length, stream) =>
                    {
                        using (var reader = new StreamReader(stream))
                            reply = reader.ReadToEnd();
                        return Task.Factory.CompletedTask();
                    }).ContinueWithTCS(tcs, () =>
                    {
                        var data = UriExtension.GetRequestData(reply);
                        tcs.SetResult(new OAuthToken { token = data["oauth_token"], secret = WZSecString.ToWZSecString(data["oauth_token_secret"]).ToSecureString() });
                    }));
            });
        }

        private string GetAuthorizationHeader(OAuthToken token, string extraParams)
        {
            // PLAINTEXT: the escaped consumer secret and token secret joined by '&', escaped once
            // more as a header value. Timestamp and nonce may be left out with this method.
            string signature = Uri.EscapeDataString(_config.secret.ToString()) + "&" +
                (token.secret != null ? Uri.EscapeDataString(new WZSecString(token.secret).ToString()) : string.Empty);
            return string.Format("OAuth oauth_version=\"1.0\", oauth_signature_method=\"PLAINTEXT\", oauth_consumer_key=\"{0}\"{1}{2}, oauth_signature=\"{3}\"",
                Uri.EscapeDataString(_config.key),
                token.token != null ? ", oauth_token=\"" + Uri.EscapeDataString(token.token) + "\"" : null,
                extraParams, Uri.EscapeDataString(signature));
        }

        private readonly IAuthHandler _authHandler;
        private readonly OAuthConfig _config;
        private readonly string _authParam;
        private readonly string _callbackParam;
        private OAuthToken _accessToken;
    }
}

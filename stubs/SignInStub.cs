// Stands in for the stores' sign-in services: the OAuth 2 authorize / token / revoke endpoints of
// Google (accounts.google.com) and Windows Live (login.live.com), and the OAuth 1.0a request token /
// authorize / access token endpoints of Dropbox. It issues random tokens and remembers them, so the
// store stand-ins can refuse requests whose token it did not issue.
using System;
using System.Collections.Generic;
using System.Text;

namespace CloudStorageService.Stubs
{
    public sealed class SignInStub
    {
        /// <summary>
        /// One sign-in: every code and token that came from it stops working when it is revoked.
        /// </summary>
        private sealed class Grant
        {
            public bool Revoked;
        }

        private sealed class Issued
        {
            public Grant Grant;
            public DateTime Expires = DateTime.MaxValue;
            public string Secret;       // OAuth 1 token secret
            public string Callback;     // OAuth 1 request token: oauth_callback given with it
            public bool Authorized;     // OAuth 1 request token: the user allowed it

            public bool Valid
            {
                get { return !Grant.Revoked && DateTime.UtcNow < Expires; }
            }
        }

        private const string DropboxDenyURL = "https://www.dropbox.com/home";

        private readonly object _lock = new object();
        private readonly List<Grant> _grants = new List<Grant>();
        private readonly Dictionary<string, Issued> _codes = new Dictionary<string, Issued>();
        private readonly Dictionary<string, Issued> _refreshTokens = new Dictionary<string, Issued>();
        private readonly Dictionary<string, Issued> _accessTokens = new Dictionary<string, Issued>();
        private readonly Dictionary<string, Issued> _requestTokens1 = new Dictionary<string, Issued>();
        private readonly Dictionary<string, Issued> _accessTokens1 = new Dictionary<string, Issued>();

        public SignInStub()
        {
            ExpiresIn = 3600;
        }

        /// <summary>
        /// Lifetime of the OAuth 2 access tokens issued from now on, in seconds.
        /// </summary>
        public int ExpiresIn { get; set; }

        /// <summary>
        /// The next authorize request is refused as if the user had said no.
        /// </summary>
        public bool DenyNextAuthorize { get; set; }

        /// <summary>
        /// Routing is by host and path alone, so any HTTP method reaches every endpoint, whereas
        /// the real token and access-token endpoints take only POST.
        /// </summary>
        public void Handle(StubRequest r)
        {
            lock (_lock)
            {
                switch (r.Host + r.Path)
                {
                    case "accounts.google.com/o/oauth2/auth":
                    case "login.live.com/oauth20_authorize.srf":
                        Authorize(r);
                        break;
                    case "accounts.google.com/o/oauth2/token":
                    case "login.live.com/oauth20_token.srf":
                        Token(r);
                        break;
                    case "accounts.google.com/o/oauth2/revoke":
                        Revoke(r);
                        break;
                    case "api.dropbox.com/1/oauth/request_token":
                        RequestToken1(r);
                        break;
                    case "www.dropbox.com/1/oauth/authorize":
                        Authorize1(r);
                        break;
                    case "api.dropbox.com/1/oauth/access_token":
                        AccessToken1(r);
                        break;
                    default:
                        r.Status(404);
                        break;
                }
            }
        }

        public void RevokeAll()
        {
            lock (_lock)
            {
                foreach (var grant in _grants)
                    grant.Revoked = true;
            }
        }

        public bool IsValidBearer(StubRequest r)
        {
            string auth = r.Header("Authorization");
            if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return false;
            lock (_lock)
            {
                Issued issued;
                return _accessTokens.TryGetValue(auth.Substring(7).Trim(), out issued) && issued.Valid;
            }
        }

        public bool IsValidOAuth1(StubRequest r)
        {
            lock (_lock)
                return FindOAuth1(OAuthParams(r), _accessTokens1) != null;
        }

        // ────────────────────────────────────────────────────────────────
        //  OAuth 2
        // ────────────────────────────────────────────────────────────────

        private void Authorize(StubRequest r)
        {
            // Only redirect_uri is read here. Unlike this stub, Google and Windows Live refuse an
            // authorize request that lacks a known client_id or response_type, and scope is never
            // looked at.
            string redirect;
            if (!r.Query.TryGetValue("redirect_uri", out redirect))
            {
                r.Reply(400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("redirect_uri missing"));
                return;
            }
            string answer;
            if (DenyNextAuthorize)
            {
                DenyNextAuthorize = false;
                answer = "error=access_denied";
            }
            else
            {
                string code = NewToken();
                _codes[code] = new Issued { Grant = NewGrant() };
                answer = "code=" + code;
            }
            Redirect(r, AddQuery(redirect, answer));
        }

        /// <summary>
        /// No client_id, client_secret or redirect_uri is checked here, so any caller holding a
        /// code or refresh token gets tokens. The real token endpoints require these values and
        /// match redirect_uri against the one given to authorize.
        /// </summary>
        private void Token(StubRequest r)
        {
            string grantType, value;
            r.Form.TryGetValue("grant_type", out grantType);
            Issued issued = null;
            string refreshToken = null;
            if (grantType == "authorization_code" && r.Form.TryGetValue("code", out value) && _codes.TryGetValue(value, out issued))
            {
                // A code is good for one exchange only.
                _codes.Remove(value);
                if (issued.Valid)
                {
                    refreshToken = NewToken();
                    _refreshTokens[refreshToken] = new Issued { Grant = issued.Grant };
                }
            }
            else if (grantType == "refresh_token" && r.Form.TryGetValue("refresh_token", out value) && _refreshTokens.TryGetValue(value, out issued) && issued.Valid)
            {
                refreshToken = value;
            }
            else if (grantType != "authorization_code" && grantType != "refresh_token")
            {
                r.Json(400, "{\"error\":\"unsupported_grant_type\",\"error_description\":\"grant_type must be authorization_code or refresh_token\"}");
                return;
            }

            if (refreshToken == null)
            {
                r.Json(400, "{\"error\":\"invalid_grant\",\"error_description\":\"The code or refresh token is unknown, used, or revoked.\"}");
                return;
            }

            string accessToken = NewToken();
            _accessTokens[accessToken] = new Issued { Grant = issued.Grant, Expires = DateTime.UtcNow.AddSeconds(ExpiresIn) };
            r.Json(200, "{\"access_token\":\"" + accessToken + "\",\"refresh_token\":\"" + refreshToken +
                        "\",\"expires_in\":" + ExpiresIn + ",\"token_type\":\"Bearer\"}");
        }

        /// <summary>
        /// The token is read only from the query, whereas Google's revoke endpoint also accepts it
        /// in a POST form body.
        /// </summary>
        private void Revoke(StubRequest r)
        {
            string token;
            Issued issued = null;
            if (r.Query.TryGetValue("token", out token) &&
                (_refreshTokens.TryGetValue(token, out issued) || _accessTokens.TryGetValue(token, out issued)))
            {
                issued.Grant.Revoked = true;
                r.Status(200);
                return;
            }
            r.Json(400, "{\"error\":\"invalid_token\"}");
        }

        // ────────────────────────────────────────────────────────────────
        //  OAuth 1.0a
        // ────────────────────────────────────────────────────────────────

        private void RequestToken1(StubRequest r)
        {
            // Unlike the real endpoint, this one checks neither the consumer key nor the request's
            // signature before issuing a request token.
            var parameters = OAuthParams(r);
            string callback;
            parameters.TryGetValue("oauth_callback", out callback);
            string token = NewToken(), secret = NewToken();
            _requestTokens1[token] = new Issued { Grant = NewGrant(), Secret = secret, Callback = callback };
            ReplyTokenPair(r, token, secret);
        }

        private void Authorize1(StubRequest r)
        {
            string token, callback;
            Issued issued;
            if (!r.Query.TryGetValue("oauth_token", out token) || !_requestTokens1.TryGetValue(token, out issued) || !issued.Valid)
            {
                r.Reply(400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Unknown request token"));
                return;
            }
            if (DenyNextAuthorize)
            {
                DenyNextAuthorize = false;
                Redirect(r, DropboxDenyURL);
                return;
            }
            issued.Authorized = true;
            if (!r.Query.TryGetValue("oauth_callback", out callback))
                callback = issued.Callback;
            if (callback == null)
                r.Reply(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Authorized"));
            else
                Redirect(r, AddQuery(callback, "oauth_token=" + Uri.EscapeDataString(token)));
        }

        private void AccessToken1(StubRequest r)
        {
            var parameters = OAuthParams(r);
            var issued = FindOAuth1(parameters, _requestTokens1);
            if (issued == null || !issued.Authorized)
            {
                r.Json(401, "{\"error\":\"Unknown, unauthorized or wrongly signed request token.\"}");
                return;
            }
            _requestTokens1.Remove(parameters["oauth_token"]);
            string token = NewToken(), secret = NewToken();
            _accessTokens1[token] = new Issued { Grant = issued.Grant, Secret = secret };
            ReplyTokenPair(r, token, secret);
        }

        /// <summary>
        /// The issued token named by oauth_token, when still valid and, for PLAINTEXT, signed with
        /// its secret (the signature is "consumer secret&amp;token secret").
        /// </summary>
        private static Issued FindOAuth1(Dictionary<string, string> parameters, Dictionary<string, Issued> tokens)
        {
            string token, method, signature;
            Issued issued;
            if (!parameters.TryGetValue("oauth_token", out token) || !tokens.TryGetValue(token, out issued) || !issued.Valid)
                return null;
            // Only PLAINTEXT signatures are checked, and only their token-secret half, so the
            // consumer secret, HMAC-SHA1 or any other method, nonces and timestamps all pass
            // unverified. Dropbox verifies the whole signature against both secrets.
            if (parameters.TryGetValue("oauth_signature_method", out method) && method == "PLAINTEXT")
            {
                if (!parameters.TryGetValue("oauth_signature", out signature))
                    return null;
                int amp = signature.IndexOf('&');
                if (amp < 0 || Uri.UnescapeDataString(signature.Substring(amp + 1)) != issued.Secret)
                    return null;
            }
            return issued;
        }

        /// <summary>
        /// The oauth_ parameters of a request: the "Authorization: OAuth k="v", .." header, values
        /// percent-unescaped; the query and a form body are read too, the header winning.
        /// </summary>
        private static Dictionary<string, string> OAuthParams(StubRequest r)
        {
            var result = new Dictionary<string, string>(r.Query);
            foreach (var pair in r.Form)
                result[pair.Key] = pair.Value;
            string auth = r.Header("Authorization");
            if (auth != null && auth.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var part in auth.Substring(6).Split(','))
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0)
                        continue;
                    string value = part.Substring(eq + 1).Trim();
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        value = value.Substring(1, value.Length - 2);
                    result[part.Substring(0, eq).Trim()] = Uri.UnescapeDataString(value);
                }
            }
            return result;
        }

        private static void ReplyTokenPair(StubRequest r, string token, string secret)
        {
            r.Reply(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("oauth_token_secret=" + secret + "&oauth_token=" + token));
        }

        // ────────────────────────────────────────────────────────────────
        //  helpers
        // ────────────────────────────────────────────────────────────────

        private Grant NewGrant()
        {
            var grant = new Grant();
            _grants.Add(grant);
            return grant;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string AddQuery(string url, string pair)
        {
            return url + (url.IndexOf('?') < 0 ? "?" : "&") + pair;
        }

        private static void Redirect(StubRequest r, string location)
        {
            r.Reply(302, null, null, new Dictionary<string, string> { { "Location", location } });
        }
    }
}

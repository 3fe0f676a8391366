/*
 * Runs the OAuth 2.0 sign-in exchange and signs later requests with its result.
 * GetAuthenticateRequestURL builds the URL shown to the user, and one of the three Parse methods
 * pulls the code or access token out of the redirect URL's query, its fragment, or a page title.
 * GetAuthenticateToken then trades that code at the token endpoint, and RefreshAuthenticateToken
 * renews an expired token; both return tasks completed through a TaskCompletionSource. Every
 * failure of those two exchanges is routed through HandleException, which turns web, HTTP-error
 * and IO failures into the cloud exception types. CreateHttp and the external downloader and
 * uploader factories attach the access token as a Bearer Authorization value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using SecureStringOperations;

namespace CloudStorageService.OAuth2
{
    public static class OAuth2API
    {

        /// <summary>
        /// extraAuthParam and responseType are inserted without escaping, so extraAuthParam must
        /// already be escaped and begin with '&amp;' to form its own parameter. For example,
        /// clientId x, scope s, responseType code, callbackURL cb and an empty extra give
        /// A?client_id=x&amp;scope=s&amp;response_type=code&amp;redirect_uri=cb, where A is
        /// authURL.
        /// </summary>
        public static Uri GetAuthenticateRequestURL(string authURL, string clientId, string scope, string responseType, string callbackURL, string extraAuthParam)
        {
            return new Uri(String.Format("{0}?client_id={1}&scope={2}&response_type={3}&redirect_uri={4}{5}", authURL,
                                         Uri.EscapeDataString(clientId), Uri.EscapeDataString(scope), responseType,
                                         Uri.EscapeDataString(callbackURL), extraAuthParam));
        }

        /// <summary>
        /// A "code" parameter wins even if "error" is also present. Errors prefer the
        /// human-readable error_description over the bare error code.
        /// </summary>
        public static string ParseAuthenticateRedirectURL(Uri url)
        {
            Dictionary<string, string> query = url.GetQueryData();
            // A null result from GetQueryData is treated as the user abandoning the flow.
            if (query == null)
                throw new OperationCanceledException();

            string code;
            if (query.TryGetValue("code", out code))
                return code;

            string error;
            if (query.TryGetValue("error", out error))
            {
                // A denial by the user becomes a TaskCanceledException, a kind of
                // OperationCanceledException, so callers handle it like a cancellation rather than
                // an authorization failure.
                if (error.Equals("access_denied", StringComparison.CurrentCultureIgnoreCase))
                    throw new TaskCanceledException();
                string errorDescription;
                if (query.TryGetValue("error_description", out errorDescription))
                    throw new CloudUnauthorizedAccessException(errorDescription);
                throw new CloudUnauthorizedAccessException(error);
            }
            // With neither code nor error present, the whole query without its leading '?' becomes
            // the message.
            throw new CloudUnauthorizedAccessException(url.Query.Substring(1));
        }

        /// <summary>
        /// Same shape as ParseAuthenticateRedirectURL, but reads the access token from the URL
        /// fragment. Unlike the query variant, access_denied is not turned into a cancellation.
        /// </summary>
        public static string ParseAuthenticateRedirectTokenURL(Uri url)
        {
            Dictionary<string, string> query = url.GetFragmentData();
            if (query == null)
                throw new OperationCanceledException();

            string accessToken;
            if (query.TryGetValue("access_token", out accessToken))
                return accessToken;

            string error;
            if (query.TryGetValue("error", out error))
            {
                string errorDescription;
                if (query.TryGetValue("error_description", out errorDescription))
                    throw new CloudUnauthorizedAccessException(errorDescription);
                throw new CloudUnauthorizedAccessException(error);
            }
            // Substring(1) drops the leading '#' of the fragment.
            throw new CloudUnauthorizedAccessException(url.Fragment.Substring(1));
        }

        /// <summary>
        /// The comparisons are case-sensitive prefixes. For example, "Success code=abc" returns
        /// "abc", "Denied error=x" throws with message "x", and any other title throws with the
        /// whole title as the message.
        /// </summary>
        public static string ParseAuthenticateRedirectTitle(string title)
        {
            if (title.StartsWith("Success code="))
                return title.Substring("Success code=".Length);

            if (title.StartsWith("Denied error="))
                throw new CloudUnauthorizedAccessException(title.Substring("Denied error=".Length));

            throw new CloudUnauthorizedAccessException(title);
        }

        public static Task<OAuth2Token> GetAuthenticateToken(string tokenURL, string clientId, WZSecString secret, string code, string callbackURL, string extraAuthParam = null)
        {
            HttpWebRequest req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(tokenURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // The [%] marker takes the place of client_secret, whose value is passed separately as
            // a WZSecString instead of being formatted into this plain string.
            string requestString = string.Format("code={0}&client_id={1}&client_secret=[%]&redirect_uri={2}&grant_type=authorization_code{3}",
                                                 Uri.EscapeDataString(code),
                                                 Uri.EscapeDataString(clientId),
                                                 Uri.EscapeDataString(callbackURL),
                                                 extraAuthParam);
            // The request body, which includes the secret, is held in a MemoryStream that is wiped
            // once the token arrives.
            MemoryStream stream = StreamOperations.CreateStreamWithSecretData(requestString, secret);
            return Task<OAuth2Token>.Factory.StartNewTCS<OAuth2Token>(tcs =>
            {
                // Failures while writing the body reach HandleException through the last argument.
                // Failures while reading the response arrive as an AggregateException and are
                // caught below.
                req.SetStreamBody(stream).ContinueWithExceptionHandlerTCS(tcs, async () =>
                {
                    try
                    {
                        // The JSON response is split across two types: OAuth2Data carries
                        // tokenType and expiresIn, and OAuth2Secret carries the access and refresh
                        // tokens.
                        var response = await req.GetJsonResponse<OAuth2Data, OAuth2Secret>();
                        OAuth2Token token = new OAuth2Token();
                        token.accessToken = response.Item2.accessToken;
                        token.refreshToken = response.Item2.refreshToken;
                        token.tokenType = response.Item1.tokenType;
                        token.expiresIn = response.Item1.expiresIn;
                        // The stream is rewound before ZeroStream so that the bytes holding the
                        // secret are overwritten.
                        stream.Seek(0, SeekOrigin.Begin);
                        StreamOperations.ZeroStream(stream);
                        tcs.SetResult(token);
                    }
                    catch (AggregateException e)
                    {
                        HandleException(tcs, e);
                    }
                }, HandleException);
            });
        }

        public static Task<OAuth2Token> RefreshAuthenticateToken(string tokenURL, string clientId, WZSecString secret,
                                                                        WZSecString refreshToken, string extraAuthParam = null)
        {
            HttpWebRequest req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(tokenURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // The two [%] markers take the places of refresh_token and client_secret. The values
            // are passed to CreateStreamWithSecretData in that same order.
            string requestString = string.Format("refresh_token=[%]&client_id={0}&client_secret=[%]&grant_type=refresh_token{1}",
                                                 Uri.EscapeDataString(clientId),
                                                 extraAuthParam);
            MemoryStream stream = StreamOperations.CreateStreamWithSecretData(requestString, refreshToken, secret);
            return Task<OAuth2Token>.Factory.StartNewTCS<OAuth2Token>(tcs =>
            {
                req.SetStreamBody(stream).ContinueWithExceptionHandlerTCS(tcs, async () =>
                {
                    try
                    {
                        var response = await req.GetJsonResponse<OAuth2Data, OAuth2Secret>();
                        OAuth2Token token = new OAuth2Token();
                        token.accessToken = response.Item2.accessToken;
                        // If the server sends no new refresh token, the caller's refreshToken is
                        // kept so the next refresh can still use it.
                        if (response.Item2.refreshToken != null)
                            token.refreshToken = response.Item2.refreshToken;
                        if (token.refreshToken == null)
                            token.refreshToken = refreshToken;
                        token.tokenType = response.Item1.tokenType;
                        token.expiresIn = response.Item1.expiresIn;
                        tcs.SetResult(token);
                    }
                    catch (AggregateException e)
                    {
                        HandleException(tcs, e);
                    }
                }, HandleException);
            });
        }


        private static DataContractJsonSerializer OAuth2TokenSerializer = new DataContractJsonSerializer(typeof(OAuth2Token));

        /// <summary>
        /// A single shared serializer parses every JSON error body read in HandleException.
        /// </summary>
        private static DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));

        public static HttpWebRequest CreateHttp(Uri uri, WZSecString accessToken)
        {
            HttpWebRequest req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(uri);
            // Builds "Bearer <token>" as a WZSecString. The merged value is cleared once it has
            // been copied into the header.
            var auth = WZSecString.MergeTokens(new[] { WZSecString.ToWZSecString("Bearer"), accessToken }, WZSecString.ToWZSecString(" "));
            req.Headers[HttpRequestHeader.Authorization] = auth.ToString();
            auth.Clear();
            return req;
        }

        public static IExternalDownloader CreateExternalDownloader(string uri, WZSecString accessToken)
        {
            // Built the same way as CreateHttp, but for a downloader created through
            // ExternalManager.
            IExternalDownloader req = ExternalManager.ExternalTransfer.CreateExternalDownloader(uri);
            var auth = WZSecString.MergeTokens(new[] { WZSecString.ToWZSecString("Bearer"), accessToken }, WZSecString.ToWZSecString(" "));
            req.SetAuthorization(auth.ToString());
            auth.Clear();
            return req;
        }

        public static IExternalUploader CreateExternalUploader(string uri, WZSecString accessToken)
        {
            // Returns an uploader for uri whose Authorization value is "Bearer " followed by
            // accessToken.
            IExternalUploader req = ExternalManager.ExternalTransfer.CreateExternalUploader(uri);
            var auth = WZSecString.MergeTokens(new[] { WZSecString.ToWZSecString("Bearer"), accessToken }, WZSecString.ToWZSecString(" "));
            req.SetAuthorization("Bearer " + accessToken);
            auth.Clear();
            return req;
        }

        /// <summary>
        /// Completes tcs with a cloud-specific exception chosen from the inner exception. Only
        /// TrySetException is used, so a task that is already completed is left unchanged.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            WebException webException = exception.InnerException as WebException;
            if (webException != null)
            {
                HttpWebResponse response = webException.Response as HttpWebResponse;
                if (response != null)
                {
                    // A 502 response is reported as having no network connection. The response is
                    // disposed here because its body is never read.
                    if (response.StatusCode == HttpStatusCode.BadGateway)
                    {
                        response.Dispose();
                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webException));
                        return;
                    }
#pragma warning disable 4014
                    // Reads the server's JSON error body asynchronously, so tcs is completed later
                    // inside the continuation. If the body cannot be read or parsed, the original
                    // WebException is used instead.
                    response.GetJsonResponse<Error>(ErrorSerializer)
                        .IgnoreExceptions().ContinueWith(task =>
                        {
                            if (task.Status == TaskStatus.RanToCompletion)
                            {
                                Error error = task.Result;
                                tcs.TrySetException(HandleExceptionError(error, webException));
                            }
                            else
                                tcs.TrySetException(webException);
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                                             TaskScheduler.Default);
#pragma warning restore 4014
                    // Return here so tcs is not faulted a second time before the error body has
                    // been read.
                    return;
                }
                // A WebException without an HTTP response is mapped by its transport-level status.
                tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                return;
            }
            tcs.TrySetException(HandleOtherException(exception.InnerException));
        }

        private static Exception HandleExceptionError(Error error, WebException webException)
        {
            // These six codes are the standard OAuth 2.0 token-endpoint errors, and they all mean
            // the credentials or grant were rejected. Any other code becomes
            // CloudUnknownException, which keeps the code.
            if (error.code == "invalid_request" || error.code == "invalid_client" || error.code == "invalid_grant" ||
                error.code == "unauthorized_client" || error.code == "unsupported_grant_type" ||
                error.code == "invalid_scope")
                return new CloudUnauthorizedAccessException(error.message, webException);

            return new CloudUnknownException(error.message, error.code, webException);
        }

        /// <summary>
        /// Only connect, name-resolution and keep-alive failures are mapped. Any other status
        /// returns the original WebException unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.ConnectFailure)
                return new CloudConnectFailureException(webException);

            if (status == WebExceptionStatus.NameResolutionFailure)
                return new CloudNoNetworkConnnectionException(webException);

            if (status == WebExceptionStatus.KeepAliveFailure)
                return new CloudKeepAliveFailureException(webException);

            return webException;
        }

        private static Exception HandleOtherException(Exception exception)
        {
            // An IOException during the exchange is reported as the connection having been closed.
            // Other exceptions pass through as they are.
            IOException ioException = exception as IOException;
            if (ioException != null)
                return new CloudConnectionClosedException(ioException);

            return exception;
        }
    }
}

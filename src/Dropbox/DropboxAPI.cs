/*
 * Wraps Dropbox v1 REST endpoints as static, task-returning calls. Each call builds a request with
 * OAuthService.CreateHttp and sends a path, a form body or a stream. It then reads the JSON reply
 * with one of the shared static serializers. Most methods run inside StartNewTCS and attach
 * ExecuteSynchronously continuations that push the outcome into tcs, turning connection failures,
 * name-resolution failures, closed streams and selected HTTP statuses or server error texts into
 * Cloud* exceptions, while other faults pass through. ChunkedUpload takes null for its first chunk
 * and the ChunkedUploadInfo from its previous call after that, and CommitChunkedUpload takes the
 * last one.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using CloudStorageService.OAuth;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace CloudStorageService.Dropbox
{
    /// <summary>
    /// Holds no state apart from the serializer fields, which are static readonly, built once when
    /// the class is initialized and reused by every request.
    /// </summary>
    static internal class DropboxAPI
    {
        /// <summary>
        /// Built once and reused by every AccountInfo call, so no serializer is constructed per
        /// request.
        /// </summary>
        private static readonly DataContractJsonSerializer AccountInfoSerializer = new DataContractJsonSerializer(typeof(AccountInfo));
        /// <summary>
        /// Returns the response task from GetJsonResponse directly, with no StartNewTCS wrapper and
        /// no error translation, so any fault of that task reaches the caller as it is.
        /// </summary>
        public static Task<AccountInfo> AccountInfo(OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/account/info");
            return req.GetJsonResponse<AccountInfo>(AccountInfoSerializer);
        }

        /// <summary>
        /// Downloads filePath and hands the body to streamAction rather than returning it, and the
        /// task carries no result. The whole path is escaped by Uri.EscapeDataString, so "/docs/a
        /// b.txt" is appended as "%2Fdocs%2Fa%20b.txt" with its slashes encoded too.
        /// </summary>
        public static Task Download(string filePath, Func<long, Stream, Task> streamAction, OAuthService oauth, long rangeOffset = 0, long rangeSize = -1)
        {
            // AddRange takes inclusive bounds, so rangeOffset 100 with rangeSize 50 asks for bytes
            // 100 through 149; rangeOffset has no effect when rangeSize is -1.
            var req = oauth.CreateHttp("https://api-content.dropbox.com/1/files/dropbox" + Uri.EscapeDataString(filePath));
            // A rangeSize of -1 means the whole file; otherwise only that byte range is asked for.
            if (rangeSize != -1)
                req.AddRange(rangeOffset, rangeOffset + rangeSize - 1);
            // The continuation is attached with ExecuteSynchronously, so the status mapping runs
            // on the thread that finishes the stream task with no extra scheduling step.
            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetStreamResponse(streamAction)
                    .ContinueWith(task =>
                    {
                        // A continuation without options runs only after RanToCompletion, Faulted
                        // or Canceled, so the default branch does nothing in practice.
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                tcs.TrySetResult();
                                break;
                            case TaskStatus.Faulted:
                                // Only the first inner exception of the AggregateException is
                                // examined; a ConnectFailure status is wrapped as
                                // CloudConnectFailureException and a NameResolutionFailure as
                                // CloudNoNetworkConnnectionException.
                                var webex = task.Exception.InnerException as WebException;
                                if (webex != null)
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if(webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }

                                // A WebException with any other status falls through to this check
                                // and then to the generic case; an IOException from the transfer
                                // is reported as CloudConnectionClosedException.
                                var ioex = task.Exception.InnerException as IOException;
                                if (ioex != null)
                                {
                                    tcs.TrySetException(new CloudConnectionClosedException(ioex));
                                    break;
                                }

                                // Any other fault is passed on as the first inner exception alone,
                                // unwrapped from the AggregateException, so any further inner
                                // exceptions are dropped.
                                tcs.TrySetException(task.Exception.InnerException);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }
        /// <summary>
        /// Sends length bytes written by streamAction as the PUT body for filePath, then reads the
        /// reply as File metadata. Faults while writing the body get the same translation as
        /// Download. Once the body succeeds, the response task goes to CompleteWithTCS, so faults
        /// from reading the reply are handled by that helper and not by this switch.
        /// </summary>
        public static Task<File> Upload(string filePath, long length, Func<long, Stream, Task> streamAction, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api-content.dropbox.com/1/files_put/dropbox" + Uri.EscapeDataString(filePath));
            req.Method = "PUT";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                req.SetStreamBody(length, streamAction)
                    .ContinueWith(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                // The reply is requested only after the body task has succeeded,
                                // so a failed or canceled body write never starts a response read.
                                req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs);
                                break;
                            case TaskStatus.Faulted:
                                // Same mapping as Download: connect and name-resolution failures
                                // and IOExceptions are wrapped, and anything else is passed on as
                                // the first inner exception.
                                WebException webex = task.Exception.InnerException as WebException;
                                if (webex != null)
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }

                                var ioex = task.Exception.InnerException as IOException;
                                if (ioex != null)
                                {
                                    tcs.TrySetException(new CloudConnectionClosedException(ioex));
                                    break;
                                }

                                tcs.TrySetException(task.Exception.InnerException);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }

        /// <summary>
        /// Fetches metadata for filePath. When hash is non-null, a 304 Not Modified reply completes
        /// the task with null instead of a File, so callers must read null as unchanged, not as
        /// missing. A 404 surfaces as CloudFileNotFoundException naming filePath.
        /// </summary>
        public static Task<File> Metadata(string filePath, string hash, OAuthService oauth)
        {
            // Both parts are escaped separately: filePath "/a" with hash "h1" gives
            // "dropbox%2Fa?hash=h1", and with hash null no query string is added.
            var req = oauth.CreateHttp(hash == null
                    ? "https://api.dropbox.com/1/metadata/dropbox" + Uri.EscapeDataString(filePath)
                    : string.Format("https://api.dropbox.com/1/metadata/dropbox{0}?hash={1}", Uri.EscapeDataString(filePath), Uri.EscapeDataString(hash)));
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                req.GetJsonResponse<File>(FileSerializer).ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            tcs.TrySetResult(task.Result);
                            break;
                        case TaskStatus.Faulted:
                            var webex = task.Exception.InnerException as WebException;
                            if (webex != null)
                            {
                                // A WebException that carries an HTTP response is judged only by
                                // its status code; the ConnectFailure and NameResolutionFailure
                                // checks run only when there is no response.
                                var res = webex.Response as HttpWebResponse;
                                if (res != null)
                                {
                                    switch (res.StatusCode)
                                    {
                                        // Only the status code is needed, so the response is
                                        // disposed before settling, and return ends the
                                        // continuation so the generic fault below is skipped.
                                        case HttpStatusCode.NotModified:
                                            res.Dispose();
                                            tcs.TrySetResult(null);
                                            return;
                                        case HttpStatusCode.NotFound:
                                            res.Dispose();
                                            tcs.TrySetException(new CloudFileNotFoundException(filePath, webex));
                                            return;
                                        default:
                                            // Other status codes leave this switch and fall to the
                                            // generic fault at the end of the case.
                                            break;
                                    }
                                }
                                else
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }
                            }
                            
                            // Unlike Download, the whole inner exception list is passed on, so the
                            // returned task's fault keeps every exception the response task had.
                            tcs.TrySetException(task.Exception.InnerExceptions);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                        default:
                            break;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }
        /// <summary>
        /// Requests a share link for filePath and completes with the url member of the Link reply.
        /// Connect and name-resolution failures are wrapped. Any other WebException, and any
        /// non-web fault, is passed on as the full inner exception list.
        /// </summary>
        public static Task<Uri> Shares(string filePath, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/shares/dropbox" + Uri.EscapeDataString(filePath));
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                req.GetJsonResponse<Link>(LinkSerializer).ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            // url is the Uri the serializer built from the JSON string; a reply
                            // without a url member leaves it null, and null is then the result.
                            tcs.SetResult(task.Result.url);
                            break;
                        case TaskStatus.Faulted:
                            var webex = task.Exception.InnerException as WebException;
                            if (webex != null)
                            {
                                if (webex.Status == WebExceptionStatus.ConnectFailure)
                                {
                                    tcs.TrySetException(new CloudConnectFailureException(webex));
                                    break;
                                }
                                else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                {
                                    tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                    break;
                                }
                                else
                                {
                                    tcs.TrySetException(task.Exception.InnerExceptions);
                                    break;
                                }
                            }
                            tcs.TrySetException(task.Exception.InnerExceptions);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                        default:
                            break;
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }

        /// <summary>
        /// Shared by every method that returns a File: Upload, Metadata, Copy, CreateFolder,
        /// Delete, Move and CommitChunkedUpload.
        /// </summary>
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));

        /// <summary>
        /// Used only by Shares, to read the Link reply.
        /// </summary>
        private static readonly DataContractJsonSerializer LinkSerializer = new DataContractJsonSerializer(typeof(Link));

        /// <summary>
        /// Copies srcFilePath to dstFilePath with a form POST and returns the File metadata from
        /// the reply. Failures are left to ContinueWithTCS and CompleteWithTCS, so none of the
        /// Cloud* translations in the neighbouring methods are applied here.
        /// </summary>
        public static Task<File> Copy(string srcFilePath, string dstFilePath, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/fileops/copy");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                // Each path is escaped on its own, so "/a b" becomes "%2Fa%20b", and an & or =
                // inside a path is encoded and cannot split the form fields.
                req.SetStringBody(string.Format("root=dropbox&from_path={0}&to_path={1}",
                        Uri.EscapeDataString(srcFilePath), Uri.EscapeDataString(dstFilePath)))
                    .ContinueWithTCS(tcs,()=>req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs));
            });
        }

        /// <summary>
        /// Used only by ChunkedUpload, to read the upload id and offset from each chunk's reply.
        /// </summary>
        private static readonly DataContractJsonSerializer ChunkedUploadInfoSerializer = new DataContractJsonSerializer(typeof(ChunkedUploadInfo));

        /// <summary>
        /// Reads the JSON error body of a failed CreateFolder or Move reply so that its error text
        /// can be matched against known messages.
        /// </summary>
        private static readonly DataContractJsonSerializer FileErrorSerializer = new DataContractJsonSerializer(typeof(FileError));

        /// <summary>
        /// Creates folderPath and returns its File metadata. It works in two stages: writing the
        /// form body, then reading the reply. A failed reply that has an HTTP response is
        /// classified by parsing its JSON error text. Faults while writing the body get only the
        /// connection-level mapping used by Download.
        /// </summary>
        public static Task<File> CreateFolder(string folderPath, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/fileops/create_folder");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                req.SetStringBody("root=dropbox&path=" + Uri.EscapeDataString(folderPath))
                    .ContinueWith(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                // Started only after the body task succeeds; this inner
                                // continuation settles tcs itself, so the outer case only breaks
                                // afterwards.
                                req.GetJsonResponse<File>(FileSerializer).ContinueWith(task2 =>
                                {
                                    switch (task2.Status)
                                    {
                                        case TaskStatus.RanToCompletion:
                                            tcs.TrySetResult(task2.Result);
                                            break;
                                        case TaskStatus.Faulted:
                                            var webException = task2.Exception.InnerException as WebException;
                                            if (webException != null)
                                            {
                                                var res = webException.Response as HttpWebResponse;
                                                if (res != null)
                                                {
                                                    // The status code is captured before the error body
                                                    // is parsed, because if that parse fails the code is
                                                    // the only thing left to classify the error by.
                                                    var code = res.StatusCode;
                                                    // The error body is read asynchronously, so tcs is
                                                    // settled inside this continuation and not on the
                                                    // current path.
                                                    res.GetJsonResponse<FileError>(FileErrorSerializer).ContinueWith(t =>
                                                    {
                                                        if (t.Status == TaskStatus.RanToCompletion)
                                                        {
                                                            var error = t.Result;
                                                            // The checks run in order and the first match wins.
                                                            // All of them depend on the server's literal message
                                                            // text, so a reworded message skips them and reaches
                                                            // the status-code switch below.
                                                            if (error.error.EndsWith("already exists.'"))
                                                            {
                                                                tcs.TrySetException(new CloudDuplicateFileNameException(error.error, webException));
                                                                return;
                                                            }
                                                            else if (error.error.StartsWith("The following characters are not allowed") || error.error == "Path must not be empty")
                                                            {
                                                                tcs.TrySetException(new CloudInvaildFileNameException(error.error, webException));
                                                                return;
                                                            }
                                                            else if (error.error.EndsWith("not found"))
                                                            {
                                                                tcs.TrySetException(new CloudFileNotFoundException(error.error, null, webException));
                                                                return;
                                                            }
                                                            else if (error.error.StartsWith("The max filename length is 255 characters"))
                                                            {
                                                                tcs.TrySetException(new CloudNameTooLongException(error.error, webException));
                                                                return;
                                                            }
                                                            // No known message matched: 403 Forbidden is still
                                                            // treated as a duplicate name, and every other code
                                                            // becomes CloudUnknownException carrying the server
                                                            // text.
                                                            switch (code)
                                                            {
                                                                case HttpStatusCode.Forbidden:
                                                                    tcs.TrySetException(new CloudDuplicateFileNameException(error.error, webException));
                                                                    break;

                                                                default:
                                                                    tcs.TrySetException(new CloudUnknownException(error.error, webException));
                                                                    break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Reading t.Exception marks the parse failure as
                                                            // observed, so it is not raised later as an
                                                            // unobserved task exception; the original
                                                            // WebException is reported in its place.
                                                            _ = t.Exception;
                                                            switch (code)
                                                            {
                                                                case HttpStatusCode.Forbidden:
                                                                    tcs.TrySetException(new CloudDuplicateFileNameException(webException));
                                                                    break;
                                                                default:
                                                                    tcs.TrySetException(webException);
                                                                    break;
                                                            }
                                                        }
                                                    }, TaskContinuationOptions.ExecuteSynchronously);
                                                    // Returning here keeps the generic fault below from
                                                    // settling tcs before the error body has been
                                                    // parsed.
                                                    return;
                                                }
                                            }
                                            // Reached for non-web faults and for WebExceptions
                                            // without an HTTP response; in this stage the full
                                            // inner exception list is passed on with no Cloud*
                                            // wrapping.
                                            tcs.TrySetException(task2.Exception.InnerExceptions);
                                            break;
                                        case TaskStatus.Canceled:
                                            tcs.TrySetCanceled();
                                            break;
                                    }
                                }, TaskContinuationOptions.ExecuteSynchronously);
                                break;
                            case TaskStatus.Faulted:
                                // Faults while sending the body get only the connection-level
                                // mapping, because no server error text exists yet at this stage.
                                var webex = task.Exception.InnerException as WebException;
                                if (webex != null)
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }

                                tcs.TrySetException(task.Exception.InnerExceptions);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }

        /// <summary>
        /// Deletes filePath and returns the File metadata from the reply. It uses the same
        /// two-stage flow as CreateFolder, but a failed reply is judged by status code alone. A 404
        /// becomes CloudFileNotFoundException naming filePath, and any other code passes on the
        /// first inner exception.
        /// </summary>
        public static Task<File> Delete(string filePath, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/fileops/delete");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                req.SetStringBody("root=dropbox&path=" + Uri.EscapeDataString(filePath))
                    .ContinueWith(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                req.GetJsonResponse<File>(FileSerializer).ContinueWith(task2 =>
                                {
                                    switch (task2.Status)
                                    {
                                        case TaskStatus.RanToCompletion:
                                            tcs.TrySetResult(task2.Result);
                                            break;
                                        case TaskStatus.Faulted:
                                            var webException = task2.Exception.InnerException as WebException;
                                            if (webException != null)
                                            {
                                                var res = webException.Response as HttpWebResponse;
                                                if (res != null)
                                                {
                                                    switch (res.StatusCode)
                                                    {
                                                        case HttpStatusCode.NotFound:
                                                            // Only the status code is used, so the response is
                                                            // disposed before tcs is settled.
                                                            res.Dispose();
                                                            tcs.TrySetException(new CloudFileNotFoundException(filePath, webException));
                                                            break;

                                                        default:
                                                            tcs.TrySetException(task2.Exception.InnerException);
                                                            break;
                                                    }
                                                    // Leaves the Faulted case so the fallback below does
                                                    // not run for a response that has already been
                                                    // handled.
                                                    break;
                                                }
                                            }
                                            // Reached for non-web faults and for WebExceptions
                                            // that carry no response; the first inner exception is
                                            // passed on.
                                            tcs.TrySetException(task2.Exception.InnerException);
                                            break;
                                        case TaskStatus.Canceled:
                                            tcs.TrySetCanceled();
                                            break;
                                    }
                                }, TaskContinuationOptions.ExecuteSynchronously);
                                break;
                            case TaskStatus.Faulted:
                                var webex = task.Exception.InnerException as WebException;
                                if (webex != null)
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }

                                tcs.TrySetException(task.Exception.InnerExceptions);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }

        /// <summary>
        /// Moves srcFilePath to dstFilePath and returns File metadata from the reply. The flow
        /// matches CreateFolder, including the error-text matching. If no text matches, the status
        /// switch adds a 404 case mapped to CloudFileNotFoundException and a 406 case with the same
        /// result as the default.
        /// </summary>
        public static Task<File> Move(string srcFilePath, string dstFilePath, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api.dropbox.com/1/fileops/move");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                req.SetStringBody(string.Format("root=dropbox&from_path={0}&to_path={1}",
                        Uri.EscapeDataString(srcFilePath), Uri.EscapeDataString(dstFilePath)))
                    .ContinueWith(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                req.GetJsonResponse<File>(FileSerializer).ContinueWith(task2 =>
                                {
                                    switch (task2.Status)
                                    {
                                        case TaskStatus.RanToCompletion:
                                            tcs.TrySetResult(task2.Result);
                                            break;
                                        case TaskStatus.Faulted:
                                            var webException = task2.Exception.InnerException as WebException;
                                            if (webException != null)
                                            {
                                                var res = webException.Response as HttpWebResponse;
                                                if (res != null)
                                                {
                                                    var code = res.StatusCode;
                                                    res.GetJsonResponse<FileError>(FileErrorSerializer).ContinueWith(t =>
                                                    {
                                                        if (t.Status == TaskStatus.RanToCompletion)
                                                        {
                                                            var error = t.Result;
                                                            // The same first-match text checks as in
                                                            // CreateFolder; only when none of them match does
                                                            // the status-code switch below decide.
                                                            if (error.error.EndsWith("already exists'"))
                                                            {
                                                                tcs.TrySetException(new CloudDuplicateFileNameException(error.error, webException));
                                                                return;
                                                            }
                                                            else if (error.error.StartsWith("The following characters are not allowed") || error.error == "Path must not be empty")
                                                            {
                                                                tcs.TrySetException(new CloudInvaildFileNameException(error.error, webException));
                                                                return;
                                                            }
                                                            else if (error.error.EndsWith("not found"))
                                                            {
                                                                tcs.TrySetException(new CloudFileNotFoundException(error.error, null, webException));
                                                                return;
                                                            }
                                                            else if (error.error.StartsWith("The max filename length is 255 characters"))
                                                            {
                                                                tcs.TrySetException(new CloudNameTooLongException(error.error, webException));
                                                                return;
                                                            }
                                                            // Forbidden still means a duplicate name and
                                                            // NotFound a missing path; NotAcceptable and every
                                                            // other code give CloudUnknownException with the
                                                            // server text.
                                                            switch (code)
                                                            {
                                                                case HttpStatusCode.Forbidden:
                                                                    tcs.TrySetException(new CloudDuplicateFileNameException(error.error, webException));
                                                                    break;
                                                                case HttpStatusCode.NotFound:
                                                                    tcs.TrySetException(new CloudFileNotFoundException(error.error, null, webException));
                                                                    break;
                                                                case HttpStatusCode.NotAcceptable:
                                                                    tcs.TrySetException(new CloudUnknownException(error.error, webException));
                                                                    break;
                                                                default:
                                                                    tcs.TrySetException(new CloudUnknownException(error.error, webException));
                                                                    break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The error body could not be parsed, so its fault
                                                            // is observed and dropped, and the status code alone
                                                            // picks the exception; NotAcceptable and unlisted
                                                            // codes pass the raw WebException.
                                                            _ = t.Exception;
                                                            switch (code)
                                                            {
                                                                case HttpStatusCode.Forbidden:
                                                                    tcs.TrySetException(new CloudDuplicateFileNameException(webException));
                                                                    break;
                                                                case HttpStatusCode.NotFound:
                                                                    tcs.TrySetException(new CloudFileNotFoundException(webException));
                                                                    break;
                                                                case HttpStatusCode.NotAcceptable:
                                                                    tcs.TrySetException(webException);
                                                                    break;
                                                                default:
                                                                    tcs.TrySetException(webException);
                                                                    break;
                                                            }
                                                        }
                                                    }, TaskContinuationOptions.ExecuteSynchronously);
                                                    // Returning keeps the fallback below from settling
                                                    // tcs ahead of the continuation that parses the
                                                    // error body.
                                                    return;
                                                }
                                            }
                                            tcs.TrySetException(task2.Exception.InnerException);
                                            break;
                                        case TaskStatus.Canceled:
                                            tcs.TrySetCanceled();
                                            break;
                                    }
                                }, TaskContinuationOptions.ExecuteSynchronously);
                                break;
                            // Body-write faults get the same connection-level mapping as the other
                            // form POST methods.
                            case TaskStatus.Faulted:
                                var webex = task.Exception.InnerException as WebException;
                                if (webex != null)
                                {
                                    if (webex.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        tcs.TrySetException(new CloudConnectFailureException(webex));
                                        break;
                                    }
                                    else if (webex.Status == WebExceptionStatus.NameResolutionFailure)
                                    {
                                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webex));
                                        break;
                                    }
                                }

                                tcs.TrySetException(task.Exception.InnerExceptions);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                            default:
                                break;
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            });
        }
        /// <summary>
        /// Sends one chunk of length bytes from streamAction. With uploadInfo null, no query is
        /// sent. Otherwise the upload id and offset from the previous reply go in the query, so
        /// uploadId "u1" at offset 1024 gives "?upload_id=u1&amp;offset=1024". The parsed reply is
        /// the info for the next chunk or for CommitChunkedUpload, and no Cloud* mapping is applied
        /// here.
        /// </summary>
        public static Task<ChunkedUploadInfo> ChunkedUpload(ChunkedUploadInfo uploadInfo, long length, Func<long, Stream, Task> streamAction, OAuthService oauth)
        {
            var req = oauth.CreateHttp(
                uploadInfo == null
                    ? "https://api-content.dropbox.com/1/chunked_upload"
                    : string.Format("https://api-content.dropbox.com/1/chunked_upload?upload_id={0}&offset={1}", Uri.EscapeDataString(uploadInfo.uploadId), uploadInfo.offset));
            req.Method = "PUT";
            return Task<ChunkedUploadInfo>.Factory.StartNewTCS(tcs =>
            {
            	// The reply is requested only after the chunk body has been written, through
            	// ContinueWithTCS.
            	req.SetStreamBody(length, streamAction)
            		.ContinueWithTCS(tcs, () => req.GetJsonResponse<ChunkedUploadInfo>(ChunkedUploadInfoSerializer).CompleteWithTCS(tcs));
			});
        }

        /// <summary>
        /// Finishes a chunked upload at filePath and returns the File metadata. uploadInfo must not
        /// be null, because its uploadId is read to build the body.
        /// </summary>
        public static Task<File> CommitChunkedUpload(string filePath, ChunkedUploadInfo uploadInfo, OAuthService oauth)
        {
            var req = oauth.CreateHttp("https://api-content.dropbox.com/1/commit_chunked_upload/dropbox" + Uri.EscapeDataString(filePath));
            req.Method = "POST";
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
            	// The body carries only the escaped upload id; the target path travels in the URL,
            	// escaped the same way as in Upload.
            	req.SetStringBody("upload_id=" + Uri.EscapeDataString(uploadInfo.uploadId))
            		.ContinueWithTCS(tcs,()=>req.GetJsonResponse<File>(FileSerializer).CompleteWithTCS(tcs));
			});
		}
	}

    /// <summary>
    /// Shape of the Shares reply; only url is read, and the serializer converts the JSON string
    /// into a Uri.
    /// </summary>
    [DataContract]
    internal struct Link
    {
        [DataMember(Name = "url")]
        public Uri url;
    }
}

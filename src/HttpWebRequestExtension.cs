using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SecureStringOperations;

namespace CloudStorageService
{
    /// <summary>
    /// Request helpers. Every request is made with WebRequest.Create, so a host registered with
    /// WebRequest.RegisterPrefix is honoured. A non-2xx answer faults the task with the
    /// WebException that carries the response.
    /// </summary>
    public static class HttpWebRequestExtension
    {
        private const int Timeout = 60000;

        public static HttpWebRequest CreateHttpWebRequestWithTimeout(string url)
        {
            return CreateHttpWebRequestWithTimeout(new Uri(url));
        }

        public static HttpWebRequest CreateHttpWebRequestWithTimeout(Uri uri)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = Timeout;
            return req;
        }

        public static void SetBodyLength(this HttpWebRequest req, long length)
        {
            req.ContentLength = length;
        }

        public static async Task<Stream> GetRequestStreamAsync(this HttpWebRequest req, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(req.Abort))
                return await req.GetRequestStreamAsync();
        }

        /// <summary>
        /// Sets the length, then lets the action write the body into the request stream.
        /// </summary>
        public static Task SetStreamBody(this HttpWebRequest req, long length, Func<long, Stream, Task> writeAction)
        {
            req.SetBodyLength(length);
            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetRequestStreamAsync(CancellationToken.None).ContinueWithTCS(tcs, reqStream =>
                {
                    writeAction(length, reqStream).ContinueWithTCSTask(tcs, task =>
                    {
                        reqStream.SafeDispose();
                        task.TransferToTCS(tcs);
                    });
                });
            });
        }

        /// <summary>
        /// Sends the rest of the stream from its position; the stream stays open.
        /// </summary>
        public static Task SetStreamBody(this HttpWebRequest req, Stream stream)
        {
            return req.SetStreamBody(stream.GetLength() - stream.Position, (length, reqStream) => stream.CopyToAsync(reqStream));
        }

        public static Task SetBody(this HttpWebRequest req, Stream stream)
        {
            return req.SetStreamBody(stream);
        }

        public static Task SetStringBody(this HttpWebRequest req, string body)
        {
            return req.SetStreamBody(new MemoryStream(Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// Hands the action the content length and the response stream; completes when the
        /// action's task does, then disposes the response.
        /// </summary>
        public static Task GetStreamResponse(this HttpWebRequest req, Func<long, Stream, Task> readAction)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                PortableExtension.GetResponseAsync(req).ContinueWithTCS(tcs, resp =>
                {
                    Task read;
                    try
                    {
                        read = readAction(resp.ContentLength, resp.GetResponseStream());
                    }
                    catch
                    {
                        resp.Dispose();
                        throw;
                    }
                    read.ContinueWithTCSTask(tcs, task =>
                    {
                        resp.Dispose();
                        task.TransferToTCS(tcs);
                    });
                });
            });
        }

        public static async Task<T> GetJsonResponse<T>(this HttpWebRequest req, DataContractJsonSerializer serializer)
        {
            using (var resp = await PortableExtension.GetResponseAsync(req))
                return await resp.GetJsonResponse<T>(serializer);
        }

        /// <summary>
        /// Reads the body of a response, an error reply's included; the response stays usable.
        /// </summary>
        public static Task<T> GetJsonResponse<T>(this HttpWebResponse resp, DataContractJsonSerializer serializer)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                using (var stream = resp.GetResponseStream())
                    tcs.SetResult((T)serializer.ReadObject(stream));
            });
        }

        /// <summary>
        /// Reads the reply with StreamOperations.ParseStream, so the WZSecString fields of T2 never
        /// stand in a plain string.
        /// </summary>
        public static async Task<Tuple<T1, T2>> GetJsonResponse<T1, T2>(this HttpWebRequest req)
        {
            using (var resp = await PortableExtension.GetResponseAsync(req))
            using (var stream = resp.GetResponseStream())
                return StreamOperations.ParseStream<T1, T2>(stream);
        }
    }
}

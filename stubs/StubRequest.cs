// Stands in for nothing outside: one HTTP request as it reached the local stub server, with the
// store's original host and path, and the one reply a stub gives to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudStorageService.Stubs
{
    /// <summary>
    /// Only one range of the form from- or from-to is honoured. A suffix range such as bytes=-5, or
    /// a list of ranges, fails the match and gets the whole content with 200, which HTTP allows a
    /// server to do for any Range header.
    /// </summary>
    public sealed class StubRequest
    {
        private readonly HttpListenerContext _context;

        internal StubRequest(HttpListenerContext context)
        {
            _context = context;
            var request = context.Request;
            Method = request.HttpMethod;

            // RawUrl is "/<host><path>?<query>", the path still escaped as sent.
            string raw = request.RawUrl;
            string query = string.Empty;
            int q = raw.IndexOf('?');
            if (q >= 0)
            {
                query = raw.Substring(q + 1);
                raw = raw.Substring(0, q);
            }
            int slash = raw.IndexOf('/', 1);
            Host = slash < 0 ? raw.Substring(1) : raw.Substring(1, slash - 1);
            Path = slash < 0 ? "/" : raw.Substring(slash);
            Query = ParseForm(query);

            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                Body = body.ToArray();
            }
            BodyText = Encoding.UTF8.GetString(Body);
            string contentType = request.ContentType;
            Form = contentType != null && contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                ? ParseForm(BodyText) : new Dictionary<string, string>();
        }

        public string Method { get; private set; }

        public string Host { get; private set; }

        public string Path { get; private set; }

        public Dictionary<string, string> Query { get; private set; }

        public Dictionary<string, string> Form { get; private set; }

        public byte[] Body { get; private set; }

        public string BodyText { get; private set; }

        internal bool Replied { get; private set; }

        public string Header(string name)
        {
            return _context.Request.Headers[name];
        }

        public void Reply(int status, string contentType, byte[] body, IDictionary<string, string> headers = null)
        {
            if (Replied)
                throw new InvalidOperationException("The request has been answered already.");
            Replied = true;

            var response = _context.Response;
            response.StatusCode = status;
            if (contentType != null)
                response.ContentType = contentType;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    if (string.Equals(header.Key, "Location", StringComparison.OrdinalIgnoreCase))
                        response.RedirectLocation = header.Value;
                    else
                        response.Headers[header.Key] = header.Value;
                }
            }
            body = body ?? new byte[0];
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// Replies with content: "Range: bytes=from-to" (or "from-") gets 206 with that part, a
        /// range past the end 416, and no header all of it.
        /// </summary>
        public void Content(string contentType, byte[] content)
        {
            var range = Regex.Match(Header("Range") ?? "", "^bytes=(\\d+)-(\\d*)$");
            if (!range.Success)
            {
                Reply(200, contentType, content);
                return;
            }
            long from = long.Parse(range.Groups[1].Value);
            long to = range.Groups[2].Value.Length == 0 ? content.Length - 1 : Math.Min(long.Parse(range.Groups[2].Value), content.Length - 1);
            if (from > to)
            {
                Reply(416, null, null, new Dictionary<string, string> { { "Content-Range", "bytes */" + content.Length } });
                return;
            }
            var part = new byte[to - from + 1];
            Array.Copy(content, from, part, 0, part.Length);
            Reply(206, contentType, part, new Dictionary<string, string> { { "Content-Range", "bytes " + from + "-" + to + "/" + content.Length } });
        }

        public void Json(int status, string json)
        {
            Reply(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        public void Status(int status)
        {
            Reply(status, null, null);
        }

        /// <summary>
        /// "a=1&amp;b=x%20y" (also a query string) to its pairs, unescaped; '+' stands for a space.
        /// </summary>
        internal static Dictionary<string, string> ParseForm(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in text.Split('&'))
            {
                if (part.Length == 0)
                    continue;
                int eq = part.IndexOf('=');
                string key = eq < 0 ? part : part.Substring(0, eq);
                string value = eq < 0 ? string.Empty : part.Substring(eq + 1);
                result[Unescape(key)] = Unescape(value);
            }
            return result;
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}

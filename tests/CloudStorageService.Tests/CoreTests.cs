/*
 * Tests the helpers that work without the stub server. It covers WZSecString token and base64
 * operations and StreamOperations, which fills a template with secrets and splits parsed JSON into
 * a plain and a secret object. It also covers the query, fragment and title parsing used by the
 * OAuth sign-in, Utils timers and name checks, the replacement chains of CloudEntryReplaceList,
 * download from a local cache file, IOException mapping and multipart request bodies. The download
 * test works on a temporary file. The multipart test runs its own one-request HttpListener on a
 * free loopback port, so it never meets the shared stub server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.OAuth2;
using SecureStringOperations;
using Xunit;

namespace CloudStorageService.Tests
{
    /// <summary>
    /// The jobs that need no store: secrets, parsing, helpers, multipart bodies.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Wraps a plain string, so each assertion can build secrets inline and compare results
        /// through ToString.
        /// </summary>
        static WZSecString Sec(string s) { return WZSecString.ToWZSecString(s); }

        [Fact]
        public void WZSecString_SplitMergeBase64Replace()
        {
            // The leading separator yields an empty first token, so ",a,bc" splits into three
            // tokens, not two.
            var tokens = Sec(",a,bc").SplitToTokens(Sec(","));
            Assert.Equal(new[] { "", "a", "bc" }, tokens.Select(t => t.ToString()));
            Assert.Equal("ab-c", WZSecString.MergeTokens(new[] { Sec("ab"), Sec("c") }, Sec("-")).ToString());
            Assert.Equal("ab::c::d", WZSecString.MergeTokens(new[] { Sec("ab"), Sec("c"), Sec("d") }, Sec("::")).ToString());
            // Merging no tokens gives an empty string rather than an error, whatever the
            // separator.
            Assert.Equal("", WZSecString.MergeTokens(new WZSecString[0], Sec("::")).ToString());
            // The expected text is built from Encoding.UTF8 because é takes two bytes, so this
            // checks that ToBase64 encodes UTF-8 and that FromBase64 gives the same characters
            // back.
            var base64 = Sec("hi\u00e9").ToBase64();
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("hi\u00e9")), base64.ToString());
            Assert.Equal("hi\u00e9", base64.FromBase64().ToString());
            // Every occurrence is replaced, and the replacement may be longer than the match:
            // "aXbX" becomes "ayybyy".
            Assert.Equal("ayybyy", Sec("aXbX").Replace("X", "yy").ToString());
        }

        /// <summary>
        /// The plain half for ParseStream: it maps only access_token and expires_in, so the test
        /// can see whether a secret value leaks into the plain object.
        /// </summary>
        [DataContract]
        class PlainToken
        {
            [DataMember(Name = "access_token")] public string accessToken;
            [DataMember(Name = "expires_in")] public int expiresIn;
        }

        [Fact]
        public void StreamOperations_SplicesSecretsAndParsesThemOut()
        {
            // The placeholders are filled in order. With three "[%]" and two secrets, the third is
            // left empty ("c="), and é comes out as UTF-8 bytes.
            var body = StreamOperations.CreateStreamWithSecretData("a=[%]&b=[%]&c=[%]", Sec("s1"), Sec("s\u00e92"));
            Assert.Equal("a=s1&b=s\u00e92&c=", Encoding.UTF8.GetString(body.ToArray()));

            var json = "{\"access_token\":\"tok1\",\"refresh_token\":\"ref1\",\"expires_in\":3600,\"token_type\":\"Bearer\"}";
            var parsed = StreamOperations.ParseStream<PlainToken, OAuth2Secret>(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            Assert.Equal("tok1", parsed.Item2.accessToken.ToString());
            Assert.Equal("ref1", parsed.Item2.refreshToken.ToString());
            Assert.Equal(3600, parsed.Item1.expiresIn);
            // PlainToken declares access_token, yet it stays blank: the test expects the token
            // only in the secret half, while expires_in (3600) still reaches the plain half.
            Assert.True(string.IsNullOrWhiteSpace(parsed.Item1.accessToken));

            // A missing refresh_token and an explicit JSON null must both give a null
            // refreshToken, and the plain fields such as tokenType must still parse.
            var noRefresh = StreamOperations.ParseStream<OAuth2Data, OAuth2Secret>(new MemoryStream(Encoding.UTF8.GetBytes("{\"access_token\":\"t\",\"token_type\":\"Bearer\"}")));
            Assert.Null(noRefresh.Item2.refreshToken);
            Assert.Equal("Bearer", noRefresh.Item1.tokenType);

            var nullRefresh = StreamOperations.ParseStream<OAuth2Data, OAuth2Secret>(new MemoryStream(Encoding.UTF8.GetBytes("{\"access_token\":\"t\",\"refresh_token\":null,\"token_type\":\"Bearer\"}")));
            Assert.Null(nullRefresh.Item2.refreshToken);
            Assert.Equal("Bearer", nullRefresh.Item1.tokenType);
        }

        [Fact]
        public void RedirectAndTitleParsing()
        {
            // With no query at all the result is null, not an empty dictionary. In the next line
            // an empty value ("k2=") is accepted and %20 is unescaped to a space.
            Assert.Null(new Uri("http://cb.example/x").GetQueryData());
            Assert.Equal("a b", new Uri("http://cb.example/x?k=a%20b&k2=").GetQueryData()["k"]);
            // A pair without '=' ("a") makes the whole string invalid.
            Assert.Throws<ArgumentException>(() => UriExtension.GetRequestData("a&b=1"));
            Assert.Equal("tok", new Uri("http://cb.example/#access_token=tok").GetFragmentData()["access_token"]);

            // Covers the outcomes of the redirect: a code is returned, no query cancels, and
            // access_denied throws TaskCanceledException, which derives from
            // OperationCanceledException. Any other error throws CloudUnauthorizedAccessException
            // carrying error_description. A query with neither code nor error carries the raw
            // query as the message.
            Assert.Equal("C0DE", OAuth2API.ParseAuthenticateRedirectURL(new Uri("http://cb.example/?code=C0DE&state=1")));
            Assert.Throws<OperationCanceledException>(() => OAuth2API.ParseAuthenticateRedirectURL(new Uri("http://cb.example/")));
            Assert.Throws<TaskCanceledException>(() => OAuth2API.ParseAuthenticateRedirectURL(new Uri("http://cb.example/?error=access_denied")));
            Assert.Equal("bad scope", Assert.Throws<CloudUnauthorizedAccessException>(() =>
                OAuth2API.ParseAuthenticateRedirectURL(new Uri("http://cb.example/?error=invalid_scope&error_description=bad%20scope"))).Message);
            Assert.Equal("x=1", Assert.Throws<CloudUnauthorizedAccessException>(() =>
                OAuth2API.ParseAuthenticateRedirectURL(new Uri("http://cb.example/?x=1"))).Message);

            Assert.Equal("tok", OAuth2API.ParseAuthenticateRedirectTokenURL(new Uri("http://cb.example/#access_token=tok")));
            // The same rules applied to a window title: the text after "code=" is returned,
            // "error=" throws with the error value, and a title with neither (such as "Loading")
            // also throws.
            Assert.Equal("XYZ", OAuth2API.ParseAuthenticateRedirectTitle("Success code=XYZ"));
            Assert.Equal("access_denied", Assert.Throws<CloudUnauthorizedAccessException>(() => OAuth2API.ParseAuthenticateRedirectTitle("Denied error=access_denied")).Message);
            Assert.Throws<CloudUnauthorizedAccessException>(() => OAuth2API.ParseAuthenticateRedirectTitle("Loading"));
        }

        [Fact]
        public void Utils_DelayExecuteRunsOnceOrCancels()
        {
            // The actions run on another thread, so the counters are raised with Interlocked and
            // each wait is bounded at five seconds.
            int runs = 0, cancels = 0;
            var ran = new ManualResetEventSlim();
            Utils.DelayExecute(20, CancellationToken.None, () => { Interlocked.Increment(ref runs); ran.Set(); }, () => cancels++);
            Assert.True(ran.Wait(5000));

            var cts = new CancellationTokenSource();
            var cancelled = new ManualResetEventSlim();
            // With an infinite delay only cancellation can end the wait. The 100 ms sleep gives a
            // stray run a chance to show before both counts are checked.
            Utils.DelayExecute(Timeout.Infinite, cts.Token, () => runs++, () => { Interlocked.Increment(ref cancels); cancelled.Set(); });
            cts.Cancel();
            Assert.True(cancelled.Wait(5000));
            Thread.Sleep(100);
            Assert.Equal(1, runs);
            Assert.Equal(1, cancels);

            // No wait follows, so the test expects a zero delay to run the action before
            // DelayExecute returns.
            Utils.DelayExecute(0, CancellationToken.None, () => runs++);
            Assert.Equal(2, runs);
        }

        [Fact]
        public void Utils_NamesAndS3Matches()
        {
            // Both '/' and the NUL character are dropped: "a/b\0.txt" becomes "ab.txt".
            Assert.Equal("ab.txt", Utils.RemoveInvalidCharactersInFileName("a/b\0.txt"));
            // The match ignores case ("bee" against "BE"). For folder keys, "docs/bee/x/", where
            // the matching name is not the last one, matches only when the last argument is false.
            Assert.True(Utils.S3CloudIsFolderAndMatchSearch("docs/a/bee/", 5, "BE"));
            Assert.False(Utils.S3CloudIsFolderAndMatchSearch("docs/bee/x/", 5, "BE"));
            Assert.True(Utils.S3CloudIsFolderAndMatchSearch("docs/bee/x/", 5, "BE", false));
            // For file keys, only the file name is searched: "report.txt" matches "PORT", while
            // the folder name "report" in "docs/report/a.txt" does not.
            Assert.True(Utils.S3CloudIsFileAndMatchSearch("docs/a/report.txt", 5, "PORT"));
            Assert.False(Utils.S3CloudIsFileAndMatchSearch("docs/report/a.txt", 5, "PORT"));
        }

        [Fact]
        public void CloudEntryReplaceList_ChainsResolveToNewest()
        {
            // Replacements form a chain per scope string. After a→b and b→c, looking up a or b
            // gives c, and another scope is untouched.
            var list = new CloudEntryReplaceList();
            var a = new FakeEntry("a"); var b = new FakeEntry("b"); var c = new FakeEntry("c");
            list.Replace("s", "a", b);
            list.Replace("s", "b", c);
            Assert.Same(c, list.LookupReplace("s", a));
            Assert.Same(c, list.LookupReplace("s", b));
            Assert.True(list.IsSame("s", a, c));
            Assert.Same(a, list.LookupReplace("other", a));
            // Replacing c with itself must not loop. A later c→d then extends the chain, so a
            // resolves to d.
            list.Replace("s", "c", c);
            Assert.Same(c, list.LookupReplace("s", c));
            var d = new FakeEntry("d");
            list.Replace("s", "c", d);
            Assert.Same(d, list.LookupReplace("s", a));
        }

        /// <summary>
        /// Listing ICloudEntry again re-implements the interface, so ICloudEntry.Id maps to this
        /// class's Id, which returns the given id instead of the base member.
        /// </summary>
        class FakeEntry : FakeCloudEntry, ICloudEntry
        {
            readonly string _id;
            public FakeEntry(string id) : base(id, null) { _id = id; }
            public new string Id { get { return _id; } }
        }

        /// <summary>
        /// A file whose local cache path is a real temporary file. FileSize is read from disk each
        /// time, so it follows what the test wrote.
        /// </summary>
        class CachedFile : FakeCloudEntry, ICloudFile, ICloudFileLocalCache
        {
            readonly string _path;
            public CachedFile(string path) : base("cached.txt", null) { _path = path; }
            public long FileSize { get { return new FileInfo(_path).Length; } }
            public Task<string> GetLocalCachePath(CancellationToken cancellationToken) { return Task.FromResult(_path); }
        }

        [Fact]
        public async Task Download_FromTheLocalCacheWholeAndRange()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "0123456789");
            try
            {
                var file = new CachedFile(path);
                var whole = new MemoryStream();
                long reported = 0;
                // With the last argument true, the read comes from the cache file. Offset 0 with
                // length -1 is expected to give all ten bytes and report 10 as progress, and
                // offset 3 with length 4 gives "3456".
                await file.Download(whole, CancellationToken.None, n => reported = n, 0, -1, true);
                Assert.Equal("0123456789", Encoding.UTF8.GetString(whole.ToArray()));
                Assert.Equal(10, reported);
                var range = new MemoryStream();
                await file.Download(range, CancellationToken.None, null, 3, 4, true);
                Assert.Equal("3456", Encoding.UTF8.GetString(range.ToArray()));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ExceptionHandleHelper_DiskFullOrClosed()
        {
            // The unchecked cast is needed because these HResult values exceed int.MaxValue. Each
            // of the two codes maps to DiskNotEnoughSpaceException, and an IOException without a
            // code maps to CloudConnectionClosedException.
            Assert.IsType<DiskNotEnoughSpaceException>(ExceptionHandleHelper.HandleIOException(new IOException("full", unchecked((int)0x80070070))));
            Assert.IsType<DiskNotEnoughSpaceException>(ExceptionHandleHelper.HandleIOException(new IOException("eof", unchecked((int)0x80070027))));
            Assert.IsType<CloudConnectionClosedException>(ExceptionHandleHelper.HandleIOException(new IOException("reset")));
        }

        [Fact]
        public async Task MultiPart_DeclaredLengthIsSentAndPartsReadBack()
        {
            var listener = new HttpListener();
            // Binding a TcpListener to port 0 lets the system pick a free port. It is stopped at
            // once so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // A one-shot server records the declared Content-Length, the content type and the
                // body. It closes the response so that GetResponseAsync can finish.
                var serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    var ctx = t.Result;
                    var body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    ctx.Response.Close();
                    return Tuple.Create(ctx.Request.ContentLength64, ctx.Request.ContentType, Encoding.UTF8.GetString(body.ToArray()));
                });
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/up");
                var content = Encoding.UTF8.GetBytes("file body");
                // Covers three kinds of part: a plain parameter, a stream and a callback part that
                // declares 3 bytes up front and writes them only when asked.
                await req.SetMultipart(new MultiPart.Part[]
                {
                    new MultiPart.ParameterPart("name", "value"),
                    new MultiPart.StreamPart("file", "a.txt", "text/plain", new MemoryStream(content)),
                    new MultiPart.StreamActionPart("more", "b.bin", "application/octet-stream", 3, (len, s) => s.WriteAsync(new byte[] { 65, 66, 67 }, 0, (int)len)),
                }, CancellationToken.None);
                (await req.GetResponseAsync()).Dispose();
                var (length, type, text) = await serve;
                // The declared length must equal the bytes actually sent, so the length computed
                // before sending has to count every part header and the closing boundary.
                Assert.Equal(Encoding.UTF8.GetByteCount(text), length);
                // The body boundary is the content-type boundary with "--" in front. Splitting on
                // it gives five pieces: the empty text before the first boundary, the three parts,
                // and "--\r\n" after the last.
                string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9);
                var parts = text.Split(boundary);
                Assert.Equal(5, parts.Length);
                Assert.Equal("\r\nContent-Disposition: form-data; name=\"name\"\r\n\r\nvalue\r\n", parts[1]);
                Assert.EndsWith("filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nfile body\r\n", parts[2]);
                Assert.EndsWith("\r\n\r\nABC\r\n", parts[3]);
                Assert.Equal("--\r\n", parts[4]);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}

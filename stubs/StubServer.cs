// Stands in for the network between the library and the stores: one local HTTP server per process
// that answers for the stores' hosts, reached because every store host is registered with
// WebRequest.RegisterPrefix to a creator pointing at this server.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CloudStorageService.Stubs
{
    public sealed class StubServer
    {
        private static readonly string[] Hosts =
        {
            "api.dropbox.com", "api-content.dropbox.com", "www.dropbox.com", "apis.live.net",
            "login.live.com", "www.googleapis.com", "accounts.google.com", "docs.google.com",
        };

        private static readonly object StartLock = new object();
        private static StubServer _instance;

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _dispatchLock = new object();

        /// <summary>
        /// Starts the server once per process; later calls return the running instance.
        /// </summary>
        public static StubServer Start()
        {
            lock (StartLock)
            {
                if (_instance == null)
                    _instance = new StubServer();
                return _instance;
            }
        }

        private StubServer()
        {
            SignIn = new SignInStub();
            Dropbox = new DropboxStub(SignIn);
            SkyDrive = new SkyDriveStub(SignIn);
            GoogleDrive = new GoogleDriveStub(SignIn);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            var creator = new Creator(Port);
            foreach (var host in Hosts)
            {
                WebRequest.RegisterPrefix("https://" + host + "/", creator);
                WebRequest.RegisterPrefix("http://" + host + "/", creator);
            }
            new Thread(AcceptLoop) { IsBackground = true, Name = "StubServer" }.Start();
        }

        public int Port { get; private set; }

        public SignInStub SignIn { get; private set; }

        public DropboxStub Dropbox { get; private set; }

        public SkyDriveStub SkyDrive { get; private set; }

        public GoogleDriveStub GoogleDrive { get; private set; }

        private void AcceptLoop()
        {
            while (true)
            {
                var context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            StubRequest request = null;
            try
            {
                request = new StubRequest(context);
                // One lock serialises all routing, so the stubs answer one request at a time,
                // unlike a real store.
                lock (_dispatchLock)
                    Route(request);
                if (!request.Replied)
                    throw new InvalidOperationException("No reply to " + request.Method + " " + request.Host + request.Path);
            }
            catch (Exception e)
            {
                try
                {
                    if (request != null && !request.Replied)
                        request.Reply(500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.Message));
                    else if (request == null)
                        context.Response.Abort();
                }
                catch (Exception)
                {
                    // The client went away; nothing is left to answer.
                }
            }
        }

        private void Route(StubRequest r)
        {
            switch (r.Host)
            {
                case "accounts.google.com":
                case "login.live.com":
                case "www.dropbox.com":
                    SignIn.Handle(r);
                    break;
                case "api.dropbox.com":
                    if (r.Path.StartsWith("/1/oauth/"))
                        SignIn.Handle(r);
                    else
                        Dropbox.Handle(r);
                    break;
                case "api-content.dropbox.com":
                    Dropbox.Handle(r);
                    break;
                case "apis.live.net":
                    SkyDrive.Handle(r);
                    break;
                case "www.googleapis.com":
                case "docs.google.com":
                    GoogleDrive.Handle(r);
                    break;
                default:
                    r.Status(404);
                    break;
            }
        }

        /// <summary>
        /// Sends a request for https://host/path?query to http://127.0.0.1:port/host/path?query.
        /// </summary>
        private sealed class Creator : IWebRequestCreate
        {
            private readonly int _port;

            public Creator(int port)
            {
                _port = port;
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp("http://127.0.0.1:" + _port + "/" + uri.Host + uri.PathAndQuery);
            }
        }
    }
}

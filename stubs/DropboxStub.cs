// Stands in for Dropbox's version 1 HTTP API (api.dropbox.com, api-content.dropbox.com) as
// src/Dropbox/DropboxAPI.cs calls it: account info, metadata with the folder listing and its hash
// (304 when the hash is unchanged), files (Range honoured) and files_put, the fileops
// create_folder / move / copy / delete with the error bodies DropboxAPI reads, and shares. The
// files live in an in-memory tree keyed by path, compared ignoring case; "" is the root.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStorageService.Stubs
{
    public sealed class DropboxStub
    {
        private sealed class Node
        {
            public string Path;
            public bool IsDir;
            public byte[] Data = new byte[0];
            public DateTime Modified;
            public long Rev;
        }

        private const long Quota = 2L * 1024 * 1024 * 1024;
        private readonly SignInStub _signIn;
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        private long _rev;

        public DropboxStub(SignInStub signIn)
        {
            _signIn = signIn;
            _nodes[""] = Touch(new Node { Path = "", IsDir = true });
        }

        /// <summary>
        /// Requests handled so far, and how many of them were answered 304 by metadata.
        /// </summary>
        public int Requests { get; private set; }

        public int NotModified { get; private set; }

        public void Handle(StubRequest r)
        {
            Requests++;
            if (!_signIn.IsValidOAuth1(r))
            {
                r.Json(401, "{\"error\":\"Unauthorized\"}");
                return;
            }
            string path;
            if (r.Path == "/1/account/info")
                r.Json(200, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["referral_link"] = "https://www.dropbox.com/referrals/stub", ["display_name"] = "Stub User", ["uid"] = "1", ["country"] = "US",
                    ["quota_info"] = new Dictionary<string, long> { ["shared"] = 0, ["quota"] = Quota, ["normal"] = _nodes.Values.Sum(n => (long)n.Data.Length) },
                }));
            else if (Tail(r, "/1/metadata/dropbox", out path))
                Metadata(r, path);
            else if (Tail(r, "/1/files/dropbox", out path))
                Download(r, path);
            else if (Tail(r, "/1/files_put/dropbox", out path))
                Put(r, path);
            else if (Tail(r, "/1/shares/dropbox", out path))
            {
                if (Find(r, path) != null)
                    r.Json(200, JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["url"] = "https://www.dropbox.com/s/" + Guid.NewGuid().ToString("N").Substring(0, 15) + "/" + Uri.EscapeDataString(Name(path)),
                        ["expires"] = "Tue, 01 Jan 2030 00:00:00 +0000",
                    }));
            }
            else if (r.Method == "POST" && r.Path.StartsWith("/1/fileops/"))
                FileOp(r, r.Path.Substring("/1/fileops/".Length));
            else
                r.Status(404);
        }

        private void Metadata(StubRequest r, string path)
        {
            var node = Find(r, path);
            if (node == null)
                return;
            string hash;
            if (node.IsDir && r.Query.TryGetValue("hash", out hash) && hash == Hash(node))
            {
                NotModified++;
                r.Status(304);
                return;
            }
            var meta = Meta(node);
            if (node.IsDir)
                meta["contents"] = Children(node).Select(Meta).ToArray();
            r.Json(200, JsonSerializer.Serialize(meta));
        }

        private void Download(StubRequest r, string path)
        {
            var node = Find(r, path);
            if (node == null)
                return;
            r.Content("application/octet-stream", node.Data);
        }

        private void Put(StubRequest r, string path)
        {
            Node node;
            if (!CheckName(r, path))
                return;
            if (_nodes.TryGetValue(path, out node) && node.IsDir)
            {
                Error(r, 403, "at path 'A folder with the name '" + path + "' already exists'");
                return;
            }
            if (node == null)
                _nodes[path] = node = new Node { Path = EnsureFolder(Parent(path)).Path + "/" + Name(path) };
            node.Data = r.Body;
            r.Json(200, JsonSerializer.Serialize(Meta(Touch(node))));
        }

        private void FileOp(StubRequest r, string op)
        {
            string path = Norm(Form(r, "path")), from = Norm(Form(r, "from_path")), to = Norm(Form(r, "to_path"));
            Node node, existing;
            switch (op)
            {
                case "create_folder":
                    if (!CheckName(r, path))
                        return;
                    if (_nodes.ContainsKey(path))
                    {
                        Error(r, 403, "at path 'The folder '" + path + "' already exists.'");
                        return;
                    }
                    r.Json(200, JsonSerializer.Serialize(Meta(EnsureFolder(path))));
                    return;
                case "delete":
                    if ((node = Find(r, path)) == null)
                        return;
                    foreach (var n in Subtree(node))
                        _nodes.Remove(n.Path);
                    var meta = Meta(node);
                    meta["is_deleted"] = true;
                    r.Json(200, JsonSerializer.Serialize(meta));
                    return;
                case "move":
                case "copy":
                    if ((node = Find(r, from)) == null || !CheckName(r, to))
                        return;
                    if (_nodes.TryGetValue(to, out existing) && !(op == "move" && existing == node))
                    {
                        Error(r, 403, "at path 'A file with the name '" + to + "' already exists'");
                        return;
                    }
                    string parent = EnsureFolder(Parent(to)).Path, oldPath = node.Path;
                    var subtree = Subtree(node);
                    if (op == "move")
                        foreach (var n in subtree)
                            _nodes.Remove(n.Path);
                    foreach (var n in subtree)
                    {
                        var target = op == "move" ? n : Touch(new Node { IsDir = n.IsDir, Data = n.Data });
                        target.Path = parent + "/" + Name(to) + n.Path.Substring(oldPath.Length);
                        _nodes[target.Path] = target;
                    }
                    r.Json(200, JsonSerializer.Serialize(Meta(_nodes[to])));
                    return;
                default:
                    r.Status(404);
                    return;
            }
        }

        // ────────────────────────────────────────────────────────────────
        //  tree
        // ────────────────────────────────────────────────────────────────

        private Node Touch(Node node)
        {
            node.Modified = DateTime.UtcNow;
            node.Rev = ++_rev;
            return node;
        }

        /// <summary>
        /// The folder at path, made with its missing parents.
        /// </summary>
        private Node EnsureFolder(string path)
        {
            Node node;
            if (!_nodes.TryGetValue(path, out node))
                _nodes[path] = node = Touch(new Node { Path = EnsureFolder(Parent(path)).Path + "/" + Name(path), IsDir = true });
            return node;
        }

        private IEnumerable<Node> Children(Node dir)
        {
            return _nodes.Values.Where(n => n.Path.Length > 0 && string.Equals(Parent(n.Path), dir.Path, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n.Path, StringComparer.OrdinalIgnoreCase);
        }

        private List<Node> Subtree(Node node)
        {
            return _nodes.Values.Where(n => n == node || n.Path.StartsWith(node.Path + "/", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Changes whenever a child is added, removed, renamed or rewritten.
        /// </summary>
        private string Hash(Node dir)
        {
            var text = string.Join("\n", Children(dir).Select(n => n.Path + "|" + n.Rev));
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private Dictionary<string, object> Meta(Node n)
        {
            var meta = new Dictionary<string, object>
            {
                ["path"] = n.Path, ["is_dir"] = n.IsDir, ["bytes"] = n.Data.Length, ["rev"] = n.Rev.ToString("x"), ["root"] = "dropbox",
                ["modified"] = n.Modified.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture),
            };
            if (n.IsDir)
                meta["hash"] = Hash(n);
            return meta;
        }

        // ────────────────────────────────────────────────────────────────
        //  request helpers
        // ────────────────────────────────────────────────────────────────

        /// <summary>
        /// The path after prefix, unescaped (DropboxAPI escapes it whole, '/' as %2F).
        /// </summary>
        private static bool Tail(StubRequest r, string prefix, out string path)
        {
            path = r.Path.StartsWith(prefix) ? Norm(Uri.UnescapeDataString(r.Path.Substring(prefix.Length))) : null;
            return path != null;
        }

        private static string Norm(string path)
        {
            return path == "/" ? string.Empty : path;
        }

        private static string Form(StubRequest r, string key)
        {
            string value;
            return r.Form.TryGetValue(key, out value) ? value : null;
        }

        private static string Parent(string path)
        {
            return path.Substring(0, Math.Max(0, path.LastIndexOf('/')));
        }

        private static string Name(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        private Node Find(StubRequest r, string path)
        {
            Node node;
            if (path != null && _nodes.TryGetValue(path, out node))
                return node;
            Error(r, 404, "Path '" + path + "' not found");
            return null;
        }

        private static bool CheckName(StubRequest r, string path)
        {
            string name = path == null ? string.Empty : Name(path);
            string error = name.Length == 0 ? "Path must not be empty"
                : name.Length > 255 ? "The max filename length is 255 characters"
                : name.IndexOfAny("\\:?*<>\"|".ToCharArray()) >= 0 ? "The following characters are not allowed: \\ : ? * < > \" |"
                : null;
            if (error != null)
                Error(r, 400, error);
            return error == null;
        }

        private static void Error(StubRequest r, int status, string message)
        {
            r.Json(status, JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = message }));
        }
    }
}

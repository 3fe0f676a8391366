// Stands in for Google Drive at www.googleapis.com as src/GoogleDrive calls it: the v2 files API
// (get, list with the q filters GoogleDriveAPI writes, create, media upload and download, rename,
// parents, copy, permissions, export of a hosted document), about and the OAuth2 userinfo
// endpoint, plus the docs.google.com/open share link. An in-memory tree of nodes keyed by id;
// "root" names the root.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudStorageService.Stubs
{
    public sealed class GoogleDriveStub
    {
        private const string FilesUrl = "https://www.googleapis.com/drive/v2/files";
        private const string FolderType = "application/vnd.google-apps.folder";
        private const string DocumentType = "application/vnd.google-apps.document";
        private const string Me = "user@example.com";
        private const long QuotaTotal = 15L * 1024 * 1024 * 1024;

        // One clause of q: trashed=True, 'id' in parents, [not ]'email' in owners, title='name'.
        private static readonly Regex Clause = new Regex(
            @"(?:^| and )(?:trashed=(?<trashed>\w+)|(?<not>not )?'(?<value>(?:[^'\\]|\\.)*)' in (?<field>parents|owners)|title='(?<title>(?:[^'\\]|\\.)*)')");

        private sealed class Node
        {
            public string Id, Title, MimeType, Owner = Me, Created, Modified, SharedWithMe;
            public List<string> Parents = new List<string>();
            public byte[] Content = new byte[0];
            public bool Trashed, Public;
        }

        private readonly SignInStub _signIn;
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private readonly string _rootId;
        private int _lastId;

        public GoogleDriveStub(SignInStub signIn)
        {
            _signIn = signIn;
            _rootId = Add("My Drive", FolderType, null).Id;
        }

        /// <summary>
        /// Fills the Trash and Share views, which the client has no call to fill: a trashed file in
        /// the root, and a file that another user shared.
        /// </summary>
        public void AddTrashedAndShared(string trashedTitle, string sharedTitle)
        {
            Add(trashedTitle, "text/plain", _rootId).Trashed = true;
            var shared = Add(sharedTitle, "text/plain", null);
            shared.Owner = "friend@example.com";
            shared.SharedWithMe = shared.Created;
        }

        /// <summary>
        /// Adds a document made in Drive's own editor to the folder: it has no downloadUrl, and its
        /// export links for Word and PDF both give the stored bytes.
        /// </summary>
        public void AddHostedDocument(string title, byte[] content, string parentId)
        {
            Add(title, DocumentType, Get(parentId).Id).Content = content;
        }

        public void Handle(StubRequest r)
        {
            if (r.Host == "docs.google.com")
            {
                // The share link opens without sign-in once the file is shared with anyone.
                string openId;
                var open = r.Path == "/open" && r.Query.TryGetValue("id", out openId) ? Get(openId) : null;
                if (open != null && open.Public)
                    r.Reply(200, open.MimeType, open.Content);
                else
                    r.Status(404);
                return;
            }
            if (!_signIn.IsValidBearer(r))
            {
                r.Status(401);
                return;
            }
            if (r.Path == "/oauth2/v1/userinfo")
            {
                r.Json(200, Serialize(new { id = "stub-user", email = Me, name = "Stub User" }));
                return;
            }
            if (r.Path == "/drive/v2/about")
            {
                var mine = _nodes.Values.Where(n => n.Owner == Me).ToList();
                long used = mine.Sum(n => (long)n.Content.Length);
                r.Json(200, Serialize(new
                {
                    kind = "drive#about", name = "Stub User", quotaBytesTotal = QuotaTotal, quotaBytesUsed = used,
                    quotaBytesUsedInTrash = mine.Where(n => n.Trashed).Sum(n => (long)n.Content.Length),
                    rootFolderId = _rootId, permissionId = "stub-user",
                }));
                return;
            }

            bool upload = r.Path.StartsWith("/upload/drive/v2/files");
            if (!upload && !r.Path.StartsWith("/drive/v2/files"))
            {
                r.Status(404);
                return;
            }
            var seg = r.Path.Substring(upload ? "/upload/drive/v2/files".Length : "/drive/v2/files".Length)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (seg.Length == 0)
            {
                if (r.Method == "GET")
                    List(r);
                else if (r.Method == "POST")
                    Create(r);
                else
                    r.Status(405);
                return;
            }

            var node = Get(seg[0]);
            if (node == null)
            {
                NotFound(r, seg[0]);
                return;
            }
            string action = seg.Length > 1 ? seg[1] + " " + r.Method : r.Method;
            switch (upload ? "upload " + action : action)
            {
                case "upload PUT":
                    node.Content = r.Body;
                    Touch(node);
                    Reply(r, node);
                    break;
                case "GET":
                    if (r.Query.ContainsKey("alt"))
                        r.Content(node.MimeType, node.Content);
                    else
                        Reply(r, node);
                    break;
                case "export GET":
                    r.Content(r.Query["mimeType"], node.Content);
                    break;
                case "PUT":
                    JsonElement title;
                    if (Body(r).TryGetProperty("title", out title))
                        node.Title = title.GetString();
                    Touch(node);
                    Reply(r, node);
                    break;
                case "DELETE":
                    Remove(node);
                    r.Status(204);
                    break;
                case "COPY":
                    var destination = Get(Body(r).GetProperty("destination").GetString());
                    if (destination == null)
                    {
                        NotFound(r, "destination");
                        break;
                    }
                    var copy = Add(node.Title, node.MimeType, destination.Id);
                    copy.Content = node.Content;
                    Reply(r, copy);
                    break;
                case "parents POST":
                    var parent = Get(Body(r).GetProperty("id").GetString());
                    if (parent == null)
                    {
                        NotFound(r, "parent");
                        break;
                    }
                    if (!node.Parents.Contains(parent.Id))
                        node.Parents.Add(parent.Id);
                    Reply(r, node);
                    break;
                case "parents DELETE":
                    var old = seg.Length > 2 ? Get(seg[2]) : null;
                    if (old == null || !node.Parents.Remove(old.Id))
                    {
                        NotFound(r, "parent");
                        break;
                    }
                    r.Status(204);
                    break;
                case "permissions POST":
                    var permission = Body(r);
                    if (permission.GetProperty("type").GetString() == "anyone")
                        node.Public = true;
                    r.Json(200, Serialize(new { kind = "drive#permission", id = "anyoneWithLink", role = permission.GetProperty("role").GetString(), type = "anyone", withLink = true }));
                    break;
                default:
                    r.Status(405);
                    break;
            }
        }

        private void List(StubRequest r)
        {
            string q;
            r.Query.TryGetValue("q", out q);
            bool trashed = false;
            string parentId = null, title = null;
            var owners = new List<Tuple<bool, string>>();
            foreach (Match m in Clause.Matches(q ?? string.Empty))
            {
                if (m.Groups["trashed"].Success)
                    trashed = bool.Parse(m.Groups["trashed"].Value);
                else if (m.Groups["title"].Success)
                    title = Unquote(m.Groups["title"].Value);
                else if (m.Groups["field"].Value == "parents")
                    parentId = Unquote(m.Groups["value"].Value);
                else
                    owners.Add(Tuple.Create(m.Groups["not"].Success, Unquote(m.Groups["value"].Value)));
            }
            if (parentId != null)
            {
                var parent = Get(parentId);
                if (parent == null)
                {
                    NotFound(r, parentId);
                    return;
                }
                parentId = parent.Id;
            }
            var items = _nodes.Values.Where(n => n.Trashed == trashed &&
                (parentId == null || n.Parents.Contains(parentId)) &&
                (title == null || n.Title == title) &&
                owners.All(o => (n.Owner == o.Item2) != o.Item1));
            r.Json(200, "{\"kind\":\"drive#fileList\",\"items\":[" + string.Join(",", items.Select(Metadata)) + "]}");
        }

        private void Create(StubRequest r)
        {
            var body = Body(r);
            JsonElement parents, mimeType;
            string parentId = body.TryGetProperty("parents", out parents) ? parents[0].GetProperty("id").GetString() : "root";
            var parent = Get(parentId);
            if (parent == null)
            {
                NotFound(r, parentId);
                return;
            }
            Reply(r, Add(body.GetProperty("title").GetString(),
                body.TryGetProperty("mimeType", out mimeType) ? mimeType.GetString() : "application/octet-stream", parent.Id));
        }

        private Node Add(string title, string mimeType, string parentId)
        {
            var node = new Node { Id = "gd" + (++_lastId).ToString("x6"), Title = title, MimeType = mimeType };
            if (parentId != null)
                node.Parents.Add(parentId);
            Touch(node);
            node.Created = node.Modified;
            _nodes.Add(node.Id, node);
            return node;
        }

        /// <summary>
        /// Drops the node, and with it every child left without a parent.
        /// </summary>
        private void Remove(Node node)
        {
            _nodes.Remove(node.Id);
            foreach (var child in _nodes.Values.Where(n => n.Parents.Contains(node.Id)).ToList())
            {
                child.Parents.Remove(node.Id);
                if (child.Parents.Count == 0)
                    Remove(child);
            }
        }

        private Node Get(string id)
        {
            Node node;
            return _nodes.TryGetValue(id == "root" ? _rootId : id, out node) ? node : null;
        }

        private static void Touch(Node node)
        {
            node.Modified = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        private string Metadata(Node node)
        {
            bool folder = node.MimeType == FolderType, hosted = node.MimeType == DocumentType;
            var metadata = new Dictionary<string, object>
            {
                { "kind", "drive#file" }, { "id", node.Id }, { "title", node.Title }, { "mimeType", node.MimeType },
                { "labels", new { trashed = node.Trashed } },
                { "createdDate", node.Created }, { "modifiedDate", node.Modified }, { "sharedWithMeDate", node.SharedWithMe },
                { "parents", node.Parents.Select(p => new { kind = "drive#parentReference", id = p, isRoot = p == _rootId }) },
                { "downloadUrl", folder || hosted ? null : FilesUrl + "/" + node.Id + "?alt=media" },
                { "fileSize", folder ? 0 : node.Content.Length },
            };
            if (hosted)
                metadata.Add("exportLinks", new[] { "application/msword", "application/pdf" }
                    .ToDictionary(type => type, type => FilesUrl + "/" + node.Id + "/export?mimeType=" + Uri.EscapeDataString(type)));
            return Serialize(metadata);
        }

        private void Reply(StubRequest r, Node node)
        {
            r.Json(200, Metadata(node));
        }

        private static void NotFound(StubRequest r, string id)
        {
            r.Json(404, Serialize(new { error = new { code = 404, message = "File not found: " + id } }));
        }

        private static JsonElement Body(StubRequest r)
        {
            return JsonDocument.Parse(r.BodyText).RootElement;
        }

        private static string Unquote(string text)
        {
            return Regex.Replace(text, @"\\(.)", "$1");
        }

        private static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value);
        }
    }
}

// Stands in for the SkyDrive (Windows Live) REST API at https://apis.live.net/v5.0/, only the calls
// src/SkyDrive/SkyDriveAPI.cs makes: me; me/skydrive, its known folders, shared and quota;
// {id}, {id}/files, {id}/files/{name}, {id}/content and {id}/shared_read_link; with GET, POST,
// PUT, MOVE, COPY and DELETE. It works on an in-memory tree of folders and files keyed by id and
// answers failures with the {"error":{"code","message"}} bodies SkyDriveAPI reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudStorageService.Stubs
{
    public sealed class SkyDriveStub
    {
        private const string Url = "https://apis.live.net/v5.0/";
        private const long QuotaBytes = 5L * 1024 * 1024 * 1024;

        private sealed class Node
        {
            public string Id, Name, ParentId;
            public byte[] Content;      // null for a folder
            public DateTime Created, Updated;
        }

        private readonly SignInStub _signIn;
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private readonly Dictionary<string, string> _known = new Dictionary<string, string>();
        private readonly List<string> _sharedIds = new List<string>();
        private readonly string _rootId, _sharedId;
        private int _lastId;

        public SkyDriveStub(SignInStub signIn)
        {
            _signIn = signIn;
            _rootId = Add(null, "SkyDrive", null).Id;
            _sharedId = Add(null, "Shared", null).Id;   // lists what got a shared link; in no folder
            _known["my_documents"] = Add(_rootId, "Documents", null).Id;
            _known["my_photos"] = Add(_rootId, "Pictures", null).Id;
            _known["public_documents"] = Add(_rootId, "Public", null).Id;
            _known["camera_roll"] = Add(_known["my_photos"], "Camera Roll", null).Id;
        }

        public void Handle(StubRequest r)
        {
            // Only an Authorization: Bearer header is read. The Live REST API also accepts the
            // token as an access_token query parameter, which this stub answers with 401.
            if (!_signIn.IsValidBearer(r))
            {
                Error(r, 401, "request_token_invalid", "The access token isn't valid.");
                return;
            }
            // The first segments name the item ("me/skydrive[/known folder]" or an id); the next
            // one, if any, is the action on it.
            string[] seg = r.Path.StartsWith("/v5.0/") ? r.Path.Substring(6).Split('/') : new[] { "" };
            int i = 1;
            Node node;
            if (seg[0] == "me" && seg.Length == 1)
            {
                // The profile is one fixed user whatever token is used, unlike Live, which
                // describes the signed-in account.
                r.Json(200, JsonSerializer.Serialize(new { id = "stub-user", name = "Stub User", emails = new { preferred = "stub.user@live.example", account = "stub.user@live.example" } }));
                return;
            }
            if (seg[0] == "me" && seg[1] == "skydrive")
            {
                node = _nodes[_rootId];
                i = 2;
                if (seg.Length > 2 && seg[2] == "quota")
                {
                    long used = _nodes.Values.Where(n => n.Content != null).Sum(n => (long)n.Content.Length);
                    // The quota is a fixed 5 GB shared by everyone, not the account's own quota.
                    r.Json(200, JsonSerializer.Serialize(new { quota = QuotaBytes, available = QuotaBytes - used }));
                    return;
                }
                string knownId = seg.Length > 2 && seg[2] == "shared" ? _sharedId : null;
                if (seg.Length > 2 && (knownId != null || _known.TryGetValue(seg[2], out knownId)))
                {
                    node = _nodes[knownId];
                    i = 3;
                }
            }
            else if (!_nodes.TryGetValue(seg[0], out node))
            {
                Error(r, 404, "resource_not_found", "The resource '" + seg[0] + "' doesn't exist.");
                return;
            }
            string action = i < seg.Length ? seg[i] : "";
            bool folder = node.Content == null;

            switch (r.Method + " " + action)
            {
                case "GET ":
                    r.Json(200, Describe(node));
                    break;
                case "GET files":
                    // Query parameters such as limit, offset and filter are ignored, so the whole
                    // list comes back in one response.
                    var children = node.Id == _sharedId ? _sharedIds.Where(_nodes.ContainsKey).Select(id => _nodes[id]) : Children(node.Id);
                    r.Json(200, "{\"data\":[" + string.Join(",", children.Select(Describe)) + "]}");
                    break;
                // Query parameters such as overwrite are ignored, so an existing file is always
                // replaced, where Live can be told to refuse or rename instead. A multipart POST
                // upload to files is not handled here and ends in the 400 default.
                case "PUT files":
                    string fileName = i + 1 < seg.Length ? Uri.UnescapeDataString(seg[i + 1]) : "";
                    var same = Children(node.Id).FirstOrDefault(n => SameName(n.Name, fileName));
                    if (!CheckName(r, fileName))
                        return;
                    if (!folder)
                        Error(r, 400, "request_url_invalid", "A file holds no files.");
                    else if (same != null && same.Content == null)
                        Error(r, 400, "resource_already_exists", "A folder named '" + fileName + "' already exists.");
                    else
                    {
                        // A file of that name is overwritten in place.
                        var file = same ?? Add(node.Id, fileName, r.Body);
                        file.Content = r.Body;
                        file.Updated = DateTime.UtcNow;
                        r.Json(same == null ? 201 : 200, Describe(file));
                    }
                    break;
                // A GET returns the bytes directly with 200, whereas Live answers a GET on content
                // with a 302 redirect to a download address.
                case "GET content":
                case "PUT content":
                    if (folder)
                        Error(r, 400, "request_url_invalid", "A folder has no content.");
                    else if (r.Method == "PUT")
                    {
                        node.Content = r.Body;
                        node.Updated = DateTime.UtcNow;
                        r.Json(200, Describe(node));
                    }
                    else
                        r.Content("application/octet-stream", node.Content);
                    break;
                case "GET shared_read_link":
                    if (!_sharedIds.Contains(node.Id))
                        _sharedIds.Add(node.Id);
                    // The link given is this stub's API content address, not the web link Live
                    // returns for a shared item.
                    r.Json(200, JsonSerializer.Serialize(new { link = Url + node.Id + "/content" }));
                    break;
                case "POST ":
                    string newName = BodyValue(r, "name");
                    if (newName == null || !CheckName(r, newName) || !CheckFree(r, node.Id, newName, null))
                        return;
                    if (!folder)
                        Error(r, 400, "request_url_invalid", "A file holds no folders.");
                    else
                        r.Json(201, Describe(Add(node.Id, newName, null)));
                    break;
                case "PUT ":
                    string rename = BodyValue(r, "name");
                    if (rename == null || !CheckName(r, rename) || !CheckFree(r, node.ParentId, rename, node))
                        return;
                    node.Name = rename;
                    node.Updated = DateTime.UtcNow;
                    r.Json(200, Describe(node));
                    break;
                case "MOVE ":
                case "COPY ":
                    string destId = BodyValue(r, "destination");
                    Node dest;
                    if (destId == null)
                        return;
                    if (!_nodes.TryGetValue(destId, out dest) || dest.Content != null)
                        Error(r, 404, "resource_not_found", "The destination '" + destId + "' isn't a folder.");
                    else if (node.ParentId == null || (folder && (r.Method == "COPY" || IsWithin(dest, node))))
                        Error(r, 400, "request_method_invalid", "This item can't be " + (r.Method == "COPY" ? "copied" : "moved") + " there.");
                    else if (CheckFree(r, dest.Id, node.Name, r.Method == "MOVE" ? node : null))
                    {
                        var target = r.Method == "MOVE" ? node : Add(dest.Id, node.Name, node.Content);
                        target.ParentId = dest.Id;
                        r.Json(201, Describe(target));
                    }
                    break;
                case "DELETE ":
                    if (node.ParentId == null)
                        Error(r, 400, "request_method_invalid", "This folder can't be deleted.");
                    else
                    {
                        foreach (var gone in _nodes.Values.Where(n => IsWithin(n, node)).ToList())
                            _nodes.Remove(gone.Id);
                        r.Status(204);
                    }
                    break;
                default:
                    Error(r, 400, "request_url_invalid", "The URL or method isn't valid: " + r.Method + " " + r.Path);
                    break;
            }
        }

        private Node Add(string parentId, string name, byte[] content)
        {
            var node = new Node
            {
                Id = (content == null ? "folder." : "file.") + "stub!" + (++_lastId),
                Name = name,
                ParentId = parentId,
                Content = content,
                Created = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
            };
            _nodes[node.Id] = node;
            return node;
        }

        private IEnumerable<Node> Children(string parentId)
        {
            return _nodes.Values.Where(n => n.ParentId == parentId && n.ParentId != null);
        }

        private bool IsWithin(Node node, Node ancestor)
        {
            for (; node != null; node = node.ParentId == null ? null : _nodes[node.ParentId])
                if (node == ancestor)
                    return true;
            return false;
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private string Describe(Node node)
        {
            const string time = "yyyy-MM-dd'T'HH:mm:ss'+0000'";
            return JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "id", node.Id },
                { "name", node.Name },
                { "type", node.Content == null ? "folder" : "file" },
                { "parent_id", node.ParentId },
                { "created_time", node.Created.ToString(time, CultureInfo.InvariantCulture) },
                { "updated_time", node.Updated.ToString(time, CultureInfo.InvariantCulture) },
                { "size", node.Content == null ? 0 : node.Content.Length },
                { "source", node.Content == null ? null : Url + node.Id + "/content" },
            });
        }

        /// <summary>
        /// The bodies come as {name:"..."} or {destination:"..."}, the key not always quoted.
        /// </summary>
        private static string BodyValue(StubRequest r, string key)
        {
            var match = Regex.Match(r.BodyText, "^\\s*\\{\\s*\"?" + key + "\"?\\s*:\\s*\"([^\"\\\\]*)\"\\s*\\}\\s*$");
            if (match.Success)
                return match.Groups[1].Value;
            if (r.BodyText.Contains(key))
                Error(r, 400, "request_body_invalid", "The request body isn't valid JSON.");
            else
                Error(r, 400, "request_parameter_missing", "The parameter '" + key + "' is missing.");
            return null;
        }

        private static bool CheckName(StubRequest r, string name)
        {
            if (name.Length > 255)
                Error(r, 400, "request_parameter_too_large", "The name is longer than 255 characters.");
            else if (name.Trim().Length == 0 || name.IndexOfAny("/\\:*?\"<>|".ToCharArray()) >= 0)
                Error(r, 400, "request_parameter_invalid", "The name '" + name + "' isn't valid.");
            else
                return true;
            return false;
        }

        private bool CheckFree(StubRequest r, string parentId, string name, Node self)
        {
            if (!Children(parentId).Any(n => n != self && SameName(n.Name, name)))
                return true;
            Error(r, 400, "resource_already_exists", "An item named '" + name + "' already exists there.");
            return false;
        }

        private static void Error(StubRequest r, int status, string code, string message)
        {
            r.Json(status, JsonSerializer.Serialize(new { error = new { code = code, message = message } }));
        }
    }
}

/*
 * Data contract for the JSON file or folder metadata that DropboxAPI reads through FileSerializer
 * for uploads, metadata, copies, moves, deletes and new folders. Each DataMember name maps a JSON
 * key to a field; size is kept as a string, while bytes and revision are read as int.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.Dropbox
{
    [DataContract]
    internal class File
    {
        [DataMember(Name = "size")]
        public string size;
        [DataMember(Name = "rev")]
        public string rev;
        [DataMember(Name = "modified")]
        public string modified;
        [DataMember(Name = "client_mtime")]
        public string client_mtime;
        [DataMember(Name = "path")]
        public string path;
        [DataMember(Name = "is_dir")]
        public bool is_dir;
        [DataMember(Name = "icon")]
        public string icon;
        [DataMember(Name = "root")]
        public string root;
        [DataMember(Name = "mime_type")]
        public string mime_type;
        [DataMember(Name = "revision")]
        public int revision;
        [DataMember(Name = "bytes")]
        public int bytes;
        [DataMember(Name = "thumb_exists")]
        public bool thumb_exists;
    }
}

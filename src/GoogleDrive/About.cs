/*
 * Data contract for a Google Drive account summary, where each DataMember name maps a JSON key to
 * a field. The three quota counts are long, so byte totals beyond the int range still fit.
 */
using System.Runtime.Serialization;
using CloudStorageService.OAuth;
using System.Runtime.Serialization.Json;

namespace CloudStorageService.GoogleDrive
{
    [DataContract]
    public struct About
    {
        [DataMember(Name = "kind")]
        public string kind;
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "quotaBytesTotal")]
        public long quotaBytesTotal;
        [DataMember(Name = "quotaBytesUsed")]
        public long quotaBytesUsed;
        [DataMember(Name = "quotaBytesUsedInTrash")]
        public long quotaBytesUsedInTrash;
        [DataMember(Name = "rootFolderId")]
        public string rootFolderId;
        [DataMember(Name = "permissionId")]
        public string permissionId;
    }
}

using System;

namespace CloudStorageService
{
    public struct CloudAccountInfo
    {
        public String userName;
        public String displayName;
        public String email;
        public String userId;
        public String countryId;
        public String groupName;
        public String accountType;
    }

    /// <summary>
    /// Bit flags; a service combines them, e.g. IgnoreCase | NoQuota = 0x24.
    /// </summary>
    [Flags]
    public enum CloudCapability
    {
        FindFile = 1,           // can find specified file/folder
        DuplicateFile = 2,      // accepts same filename in the same folder
        IgnoreCase = 4,         // does not distinguish case of filename
        NoShareFolder = 8,      // not supporting sharing Folder
        NoAuthorize = 0x10,      // not supporting authorize / revoke
        NoQuota = 0x20,         // not supporting quota
    }

    public struct CloudQuota
    {
        /// <summary>
        /// Null when the service reports no total limit.
        /// </summary>
        public Nullable<Int64> total;
        public Int64 available;
        public Int64 used;
    }
}

/*
 * Declares data contracts that map Dropbox JSON responses onto plain classes, with each DataMember
 * naming the JSON key its field is read from. The account record nests the quota record, and the
 * file record nests an array of its own type for folder contents, so one response can deserialize
 * into a tree of entries.
 */
using System;
using System.Runtime.Serialization;

// The Dropbox API dates match neither ISO-8601 nor RFC822, so they are
// deserialized to string and parsed separately.

namespace CloudStorageService.Dropbox
{
    [DataContract]
    class QuotaInfo
    {
        /// <summary>
        /// The quota figures are longs, so byte counts beyond the int range fit.
        /// </summary>
        [DataMember(Name="shared")]
        public long shared;
        [DataMember(Name="quota")]
        public long quota;
        [DataMember(Name="normal")]
        public long normal;
    }

    [DataContract]
    class AccountInfo
    {
        [DataMember(Name = "referral_link")]
        public Uri referralLink;
        [DataMember(Name="display_name")]
        public string displayName;
        [DataMember(Name="uid")]
        public string uid;
        [DataMember(Name="country")]
        public string country;
        [DataMember(Name="quota_info")]
        public QuotaInfo quotaInfo;
    }

    /// <summary>
    /// Metadata for one file or folder. Size is carried twice: as the string in size and as the
    /// numeric byte count in bytes.
    /// </summary>
    [DataContract]
    class File
    {
        [DataMember(Name="size")]
        public string size;
        [DataMember(Name="rev")]
        public string rev;
        [DataMember(Name="thumb_exists")]
        public bool thumbExists;
        [DataMember(Name="bytes")]
        public Int64 bytes;
        [DataMember(Name="modified")]
        public string modified;
        [DataMember(Name="path")]
        public string path;
        [DataMember(Name="is_dir")]
        public bool isDir;
        [DataMember(Name="is_deleted")]
        public bool isDeleted;
        [DataMember(Name="icon")]
        public string icon;
        [DataMember(Name="root")]
        public string root;
        [DataMember(Name="mime_type")]
        public string mimeType;
        [DataMember(Name="revision")]
        public int revision;
        [DataMember(Name = "hash")]
        public string hash; 
        /// <summary>
        /// Child entries of a folder use this same type, so the listing can nest as deep as the
        /// JSON does.
        /// </summary>
        [DataMember(Name="contents")]
        public File[] contents;
    }

    /// <summary>
    /// Chunked upload state: the id that names the upload, and a long offset, so positions past the
    /// int range fit.
    /// </summary>
    [DataContract]
    class ChunkedUploadInfo
    {
        [DataMember(Name="upload_id")]
        public string uploadId;
        [DataMember(Name="offset")]
        public long offset;
    }

    /// <summary>
    /// Holds the message from the error key of a failed response.
    /// </summary>
    [DataContract]
    class FileError
    {
        [DataMember(Name="error")]
        public string error;
    }
}

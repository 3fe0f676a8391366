/*
 * Data contracts for the JSON that Google Drive returns for one file and for a listing of files,
 * with each DataMember name matching a JSON key. Members missing from a reply keep their defaults,
 * so Uri and string fields may be null, fileSize may be 0 and the bool fields may be false.
 * GoogleDriveEntry and GoogleDriveFile read these fields to build and refresh entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CloudStorageService.GoogleDrive
{
    [DataContract]
    public class File
    {
        [DataMember(Name = "kind")]
        public string kind;

        #region read-only metadata of a file

        [DataMember(Name = "id")]
        public string id;

        [DataMember(Name = "etag")]
        public string etag;

        [DataMember(Name = "selfLink")]
        public Uri selfLink;

        [DataMember(Name = "webContentLink")]
        public Uri webContentLink;

        [DataMember(Name = "alternateLink")]
        public Uri alternateLink;

        [DataMember(Name = "embedLink")]
        public Uri embedLink;

        [DataMember(Name = "thumbnailLink")]
        public Uri thumbnailLink;

        /// <summary>
        /// Becomes the entry's name; for Google Apps types GoogleDriveFile adds an export extension
        /// to it.
        /// </summary>
        [DataMember(Name = "title")]
        public string title;

        /// <summary>
        /// A value equal to GoogleDriveAPI.FolderContentType makes CreateGoogleDriveEntry build a
        /// folder instead of a file.
        /// </summary>
        [DataMember(Name = "mimeType")]
        public string mimeType;

        [DataMember(Name = "description")]
        public string description;

        /// <summary>
        /// When labels.trashed is set, Load fails with CloudFileNotFoundException.
        /// </summary>
        [DataMember(Name = "labels")]
        public Labels labels;

        /// <summary>
        /// Both dates stay strings here and are turned into DateTime with Convert.ToDateTime when
        /// an entry is built or loaded.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public string createdDate;

        [DataMember(Name = "modifiedDate")]
        public string modifiedDate;

        [DataMember(Name = "modifiedByMeDate")]
        public string modifiedByMeDate;

        //Only available when file is opened by current user, otherwise is null
        [DataMember(Name = "lastViewedByMeDate")]
        public string lastViewedByMeDate;

        //Only available when file is shared with current user, otherwise is null
        [DataMember(Name = "sharedWithMeDate")]
        public string sharedWithMeDate;

        /// <summary>
        /// When an entry has no parent folder, OnLoad takes parents[0] as its parent.
        /// </summary>
        [DataMember(Name = "parents")]
        public ParentReference[] parents;

        /// <summary>
        /// When this is null, GoogleDriveFile uses an export link for Google Apps types instead.
        /// </summary>
        [DataMember(Name = "downloadUrl")]
        public Uri downloadUrl;

        [DataMember(Name = "exportLinks")]
        public ExportLinks exportLinks;

        [DataMember(Name = "indexableText")]
        public Dictionary<string, string> indexableText;

        [DataMember(Name = "userPermission")]
        public Permission userPermission;

        [DataMember(Name = "originalFilename")]
        public string originalFilename;

        [DataMember(Name = "fileExtension")]
        public string fileExtension;

        [DataMember(Name = "md5Checksum")]
        public string md5Checksum;

        [DataMember(Name = "fileSize")]
        public long fileSize;

        [DataMember(Name = "ownerNames")]
        public string[] ownerNames;

        [DataMember(Name = "lastModifyingUserName")]
        public string lastModifyingUserName;

        [DataMember(Name = "editable")]
        public bool editable;

        [DataMember(Name = "writersCanShare")]
        public bool writersCanShare;

        #endregion
    }

    [DataContract]
    public class FileList
    {
        [DataMember(Name = "kind")]
        public string kind;

        [DataMember(Name = "etag")]
        public string etag;

        [DataMember(Name = "selfLink")]
        public Uri selfLink;

        [DataMember(Name = "nextPageToken")]
        public string nextPageToken;

        [DataMember(Name = "nextLink")]
        public Uri nextLink;

        /// <summary>
        /// Each element becomes one entry of a listing.
        /// </summary>
        [DataMember(Name = "items")]
        public File[] items;
    }
}

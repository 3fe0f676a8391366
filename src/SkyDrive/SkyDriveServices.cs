/*
 * Declares data-contract types whose DataMember names map JSON object keys onto public fields. A
 * serializer can then fill a user record with its nested emails object, a single file entry, or a
 * list of entries held under a data array.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;
using System.Resources;
using TS = System.Threading.Tasks;
using System.ServiceModel;
using CloudStorageService;

namespace CloudStorageService.SkyDrive
{
    [DataContract]
    internal class User
    {
        [DataMember(Name = "id")]
        public string id = null;
        [DataMember(Name = "name")]
        public string name = null;
        [DataMember(Name = "emails")]
        public UserEmails emails = null;
    }

    [DataContract]
    internal class UserEmails
    {
        [DataMember(Name = "account")]
        public string account = null;
    }

    [DataContract]
    internal class File
    {
        [DataMember(Name = "id")]
        public string id = null;
        [DataMember(Name = "type")]
        public string type = null;
        [DataMember(Name = "name")]
        public string name = null;
        /// <summary>
        /// The DataMember Name decides which JSON key is read, so the key parent_id fills the field
        /// parentId.
        /// </summary>
        [DataMember(Name = "parent_id")]
        public string parentId = null;
        [DataMember(Name = "created_time")]
        public string createdTime = null;
        [DataMember(Name = "updated_time")]
        public string updatedTime = null;
        /// <summary>
        /// A long holds large byte counts and stays zero when the key is absent.
        /// </summary>
        [DataMember(Name = "size")]
        public long size = 0;
        [DataMember(Name = "source")]
        public Uri source = null;
    }

    [DataContract]
    internal class FileList
    {
        /// <summary>
        /// The entries arrive as a JSON array under the key data.
        /// </summary>
        [DataMember(Name = "data")]
        public File[] data = null;
    }
}

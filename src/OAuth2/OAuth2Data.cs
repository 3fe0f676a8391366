/*
 * Maps the serialized names expires_in and token_type and carries no token values.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.OAuth2
{
    [DataContract]
    public struct OAuth2Data
    {
        [DataMember(Name = "expires_in")]
        public int expiresIn;

        [DataMember(Name = "token_type")]
        public string tokenType;
    }
}

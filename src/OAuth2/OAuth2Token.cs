/*
 * Combines the members of OAuth2Secret and OAuth2Data under the same serialized names; expiresIn
 * is an int, so a payload without expires_in leaves it at 0.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.OAuth2
{
    [DataContract]
    public struct OAuth2Token
    {
        [DataMember(Name = "access_token")]
        public SecureStringOperations.WZSecString accessToken;

        [DataMember(Name = "refresh_token")]
        public SecureStringOperations.WZSecString refreshToken;

        [DataMember(Name = "expires_in")]
        public int expiresIn;

        [DataMember(Name = "token_type")]
        public string tokenType;
    }
}

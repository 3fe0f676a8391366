/*
 * Holds only the access_token and refresh_token members, as WZSecString values; the expiry and
 * token type are in OAuth2Data.
 */
using System.Runtime.Serialization;

namespace CloudStorageService.OAuth2
{
    [DataContract]
    public struct OAuth2Secret
    {
        [DataMember(Name = "access_token")]
        public SecureStringOperations.WZSecString accessToken;

        [DataMember(Name = "refresh_token")]
        public SecureStringOperations.WZSecString refreshToken;
    }
}

/*
 * Builds the Windows Live OAuth 2.0 configuration for SkyDrive with basic, offline-access, email
 * and two SkyDrive scopes.
 */
namespace CloudStorageService.SkyDrive
{
    internal static class SkyDriveOAuth2
    {
        #region OAuth2 Parameters

        const string AuthURL = "https://login.live.com/oauth20_authorize.srf";
        const string TokenURL = "https://login.live.com/oauth20_token.srf";
        const string CallbackURL = "https://login.live.com/oauth20_desktop.srf";

        const string BasicScope = "wl.basic";
        const string OfflineAccessScope = "wl.offline_access";
        const string SigninScope = "wl.signin";
        const string EmailScope = "wl.emails";

        #endregion

        /// <summary>
        /// Uses the live.com desktop redirect page as the callback, for callers that have no
        /// callback URL of their own.
        /// </summary>
        public static OAuth2.OAuth2Config CreateConfig(string clientId, string secret)
        {
            return CreateConfig(clientId, secret, CallbackURL);
        }

        public static OAuth2.OAuth2Config CreateConfig(string clientId, string secret, string callbackURL)
        {
            // The secret is wrapped with WZSecString.ToWZSecString before it is passed in, and
            // offline access is requested alongside the basic and email scopes.
            return new OAuth2.OAuth2Config(AuthURL, TokenURL, null, callbackURL, clientId, SecureStringOperations.WZSecString.ToWZSecString(secret),
                                            new[] { BasicScope, OfflineAccessScope, EmailScope, 
                                            SkyDriveAPI.SkyDriveUpdateScope, 
                                            SkyDriveAPI.ContactsSkyDriveScope, }, 520, 770, false);
        }
    }
}

using CloudStorageService.Dropbox;
using CloudStorageService.GoogleDrive;
using CloudStorageService.OAuth;
using CloudStorageService.OAuth2;
using CloudStorageService.SkyDrive;

namespace CloudStorageService
{
    /// <summary>
    /// Creates a new service object on every call, pairing the caller's auth handler with the
    /// config stored for that provider.
    /// </summary>
    public static class CloudServiceFactory
    {
        /// <summary>
        /// The three configs are built once, when the class is first used, and the same config
        /// object goes to every service this factory returns.
        /// </summary>
        private static readonly OAuth2Config skyDriveConfig = SkyDriveOAuth2.CreateConfig("YOUR_SKYDRIVE_CLIENT_ID", "YOUR_SKYDRIVE_CLIENT_SECRET", "http://www.cloudapp.example/cloudservices.htm");
        private static readonly OAuth2Config googleDriveConfig = GoogleDriveOAuth2.CreateConfig("YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com", "YOUR_GOOGLE_CLIENT_SECRET", "http://www.cloudapp.example/cloudservices.htm");
        /// <summary>
        /// Dropbox takes an OAuthConfig from DropboxOAuth, not the OAuth2Config type the other two
        /// fields hold.
        /// </summary>
        private static readonly OAuthConfig dropboxConfig = DropboxOAuth.CreateConfig("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET", "http://www.cloudapp.example/cloudservices.htm");

        public static ICloudService GoogleDrive(IAuthHandler handler)
        {
            return new CloudStorageService.GoogleDrive.GoogleDriveService(handler, googleDriveConfig);
        }

        public static ICloudService SkyDrive(IAuthHandler handler)
        {
            return new CloudStorageService.SkyDrive.SkyDriveService(handler, skyDriveConfig);
        }

        /// <summary>
        /// Only Dropbox takes locale and callbackLang, which are passed to DropboxService
        /// unchanged.
        /// </summary>
        public static ICloudService Dropbox(IAuthHandler handler, string locale, string callbackLang)
        {
            return new CloudStorageService.Dropbox.DropboxService(handler, dropboxConfig, locale, callbackLang);
        }
    }
}

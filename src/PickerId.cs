/*
 * Assigns each picker an explicit, non-contiguous integer id, so reordering the members changes no
 * value. A number with no member, such as 14, still casts, but Enum.IsDefined returns false for
 * it.
 */
namespace CloudStorageService
{
    public enum PickerId
    {
        DropBox                 = 6,
        Box                     = 7,
        /// <summary>
        /// These two members share the value 8. They compare equal, a switch cannot have a case for
        /// each, and ToString on the value may give either name.
        /// </summary>
        SkyDrive                = 8,
        OneDrive                = 8,
        GoogleDrive             = 9,
        SugarSync               = 10,
        CloudMe                 = 11,
        FTP                     = 12,
        AmazonS3                = 13,
        SharePoint              = 20,
        ZipShare                = 21,
        MediaFire               = 28,
        LocalComputer           = 30,
        LocalLibrary            = 31,
        LocalNetwork            = 32,
        LocalFavorites          = 33,
        LocalHomeGroup          = 34,

        /// <summary>
        /// These two share 35, with the same effects as the pair that shares 8.
        /// </summary>
        Hightail                = 35, 
        ZipSend                 = 35,

        Office365               = 38,
        LocalPortableDevice     = 45,
        SwiftStack              = 52,
        GoogleCloud             = 53,
        IbmCloud                = 54,
        Rackspace               = 55,
        Openstack               = 56,
        AlibabaCloud            = 57,
        Wasabi                  = 58,
        S3Compatible            = 59,
        AzureBlob               = 60,
        WebDAV                  = 61,
        CenturyLink             = 62,
        OVH                     = 63,
        IONOS                   = 64,
        TeamsSharePoint         = 68,
        NASCloud                = 69,
        SFTP                    = 71
    }
}

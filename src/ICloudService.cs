/*
 * Declares the per-account service contract: login and logout, capability and quota queries, trash
 * handling, and entry points into the folder tree through known folders or ids. SupportedFolders
 * is a KnownFolderKey bitmask that pairs with GetKnownFolder.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Root is 0 and Default is -1, so neither acts as a bit. HasFlag(Root) is always true,
    /// HasFlag(Default) holds only for -1, and Root | Share equals Share.
    /// </summary>
    [System.Flags]
    public enum KnownFolderKey
    {
        Default          = -1,
        Root             = 0x0000,
        Share            = 0x0001,
        Trash            = 0x0002,
        MyDocuments      = 0x0004,
        MyPhotos         = 0x0008,
        PublicDocuments  = 0x0010,
        CameraRoll       = 0x0020,
        MagicBriefcase   = 0x0040,
        MobilePhotos     = 0x0080,
        WebArchive       = 0x0100,
        Computer         = 0x0200,
        Libraries        = 0x0400,
        Network          = 0x0800,
        Favorites        = 0x1000,
        HomeGroup        = 0x2000,
        CustomFolder     = 0x4000,
        Sync             = 0x8000,
    }

    public interface ICloudService
    {
        CloudCapability GetCapability();

        Task Login();

        Task Logout();

        KnownFolderKey SupportedFolders { get; }

        bool IsEmptyTrashSupport { get; }

        bool SupportGetTrashedItems { get; }

        Task EmptyTrash();

        Task<ICloudEntry[]> GetTrashedItems(CancellationToken cancellationToken = default(CancellationToken));

        Task<CloudAccountInfo> GetAccountInfo();

        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key);

        ICloudFile GetFileById(string fileId, string filename);

        ICloudFolder GetFolderById(string folderId, string foldername); 

        Task<CloudQuota> GetQuota();

        Task<long> GetMaxUploadSize();
    }
}

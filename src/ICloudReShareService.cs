/*
 * Gets a known folder by key, with a flag that selects shared files.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudReShareService
    {
        Task<ICloudFolder> GetKnownFolder(KnownFolderKey key, bool isSharedFiles);
    }
}

/*
 * Looks up folders by PIDL pointer and entries by shell item.
 */
namespace CloudStorageService
{
    public interface ILocalService
    {
        ICloudFolder TryGetFolderByPIDL(System.IntPtr pidl);

        ICloudEntry TryGetEntryByShellItem(object item);
    }
}

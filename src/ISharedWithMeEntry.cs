/*
 * Answers whether an entry is shared with the user or is the shared-with-me folder, and sets the
 * name of, fetches and refreshes that folder; one GetShared2MeFolder overload takes a name and a
 * cancellation token.
 */
namespace CloudStorageService
{
    public interface ISharedWithMeEntry
    {
        bool IsSharedWithMeFile();

        bool IsSharedWithMeItem();

        bool IsShared2MeFolder();

        bool IsShared2MeFolderShowInRoot();

        bool ShowShared2MeFolderInThisFolder();

        void SetShared2MeFolderName(string name);

        ICloudFolder GetShared2MeFolder(string name, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        ICloudFolder GetShared2MeFolder();

        void RefreshShared2MeFolderCache();
    }
}

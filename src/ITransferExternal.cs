/*
 * Creates external downloaders and uploaders from URI strings.
 */
namespace CloudStorageService
{
    public interface ITransferExternal
    {
        IExternalDownloader CreateExternalDownloader(string uri);

        IExternalUploader CreateExternalUploader(string uri);
    }
}

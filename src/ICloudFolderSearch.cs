/*
 * Looks up a single file in a folder by file name.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolderSearch
    {
        Task<ICloudFile> SearchFile(string fileName);
    }
}

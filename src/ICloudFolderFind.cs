/*
 * Finds entries in a folder by name and returns them as an array.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolderFind
    {
        Task<ICloudEntry[]> Find(string name);
    }
}

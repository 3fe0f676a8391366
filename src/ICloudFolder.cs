/*
 * Extends ICloudEntry with listing a folder's children and creating a file or subfolder by name;
 * List returns files and folders together as ICloudEntry.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface ICloudFolder : ICloudEntry
    {
        Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken));

        Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken);

        Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken));
    }
}

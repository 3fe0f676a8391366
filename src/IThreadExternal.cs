/*
 * Supplies a TaskScheduler for single-threaded apartment work.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
    public interface IThreadExternal
    {
        TaskScheduler STATaskScheduler { get; } 
    }
}

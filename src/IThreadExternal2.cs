/*
 * Supplies a second STA TaskScheduler through a separate interface.
 */
using System.Threading.Tasks;

namespace CloudStorageService
{
	public interface IThreadExternal2
    {
        TaskScheduler STATaskScheduler2 { get; }
    }    
}

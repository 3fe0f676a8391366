using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// This is a dummy entry which acts as a placeholder for non-existant entries (e.g. a new file which the user wants to save to local drive)
    /// </summary>
    public class FakeCloudEntry: ICloudEntry
    {
        private readonly string _name;
        private ICloudFolder _parentFolder;
        public FakeCloudEntry(string name, ICloudFolder parentFolder)
        {
            _name = name;
            _parentFolder = parentFolder;
        }

        /// <summary>
        /// ReadOnly id of the file
        /// </summary>
        public string Id
        {
            // Empty because this entry does not exist in storage.
            get { return string.Empty; }
        }
        /// <summary>
        /// Always true for a placeholder entry
        /// </summary>
        public bool Loaded
        {
            get { return true; }
        }

        /// <summary>
        /// Readonly name of the file/folder
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            get {
                // A null parent is treated as root.
                if (_parentFolder == null)
                {//root
                    return null;
                }
                return _parentFolder;
            }
        }

        /// <summary>
        /// Creation date of the file/folder
        /// </summary>
        public DateTime CreateDate
        {
            get {
                // Both dates are read again on each access, so two reads return different values.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Modified date of the file/folder
        /// </summary>
        public DateTime ModifiedDate
        {
            get
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// A placeholder allows no operation.
        /// </summary>
        public EntryCapability Capability
        {
            get { return EntryCapability.None; }
        }

        /// <summary>
        /// All storage operations throw synchronously instead of returning a faulted task, so
        /// callers must not invoke them on a placeholder.
        /// </summary>
        public Task Load()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            throw new NotSupportedException();
        }

        public Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotSupportedException();
        }

        public Task MoveToRecycleBin(IntPtr owner, CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Restore()
        {
            throw new NotSupportedException();
        }

        public Task TrashDelete(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Models one Dropbox file or folder by its path, where the empty string is the root and other
 * paths look like "/a/b.txt". An entry is built either from a path alone and left unloaded, or
 * from a File metadata record that OnLoad copies in at once. Load asks DropboxAPI.Metadata for the
 * path and sends the last known hash. Rename, Move, Copy and Delete each make one API request, and
 * the first three wrap the returned metadata through CreateDropBoxEntry. Once a Rename, Move or
 * Delete request completes, the old object has Loaded false and any returned entry stands for the
 * new location.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Dropbox
{
    internal class DropboxEntry : ICloudEntry
    {
        /// <summary>
        /// Turns metadata from an API call into a DropboxFolder or DropboxFile according to isDir;
        /// Rename, Move and Copy build their results with it.
        /// </summary>
        static public DropboxEntry CreateDropBoxEntry(File file, OAuth.OAuthService oauth)
        {
            if (file.isDir)
                return new DropboxFolder(file, oauth);
            else
                return new DropboxFile(file, oauth);
        }

        /// <summary>
        /// Makes no request: Loaded stays false and ModifiedDate is the default DateTime until Load
        /// succeeds.
        /// </summary>
        public DropboxEntry(string path, OAuth.OAuthService oauth)
        {
            _oauth = oauth;
            _path = path;
            _loaded = false;
        }

        /// <summary>
        /// OnLoad is virtual, so if a subclass overrides it, that override runs here, before the
        /// subclass's own constructor body.
        /// </summary>
        public DropboxEntry(File file, OAuth.OAuthService oauth)
        {
            _oauth = oauth;
            _path = file.path;
            OnLoad(file);
        }

        #region ICloudEntry Members

        /// <summary>
        /// Lowercased so that paths differing only in case give the same Id: "/Docs/A.txt" and
        /// "/docs/a.txt" both give "/docs/a.txt".
        /// </summary>
        public string Id
        {
            get { return _path.ToLowerInvariant(); }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            get
            {
                if (_path.Length == 0)
                    return "Dropbox";
                // Takes the text after the last slash: for "/a/b.txt", LastIndexOf gives 2 and the
                // name is "b.txt".
                return _path.Substring(_path.LastIndexOf('/') + 1);
            }
        }

        public ICloudFolder Parent
        {
            get
            {
                // Cuts at the last slash: "/a/b.txt" gives "/a", and "/a" gives "", which is the
                // root. Each call returns a new, unloaded folder.
                if (_path.Length == 0)
                    return null;
                else
                    return new DropboxFolder(_path.Substring(0, _path.LastIndexOf('/')), _oauth);
            }
        }

        public DateTime CreateDate
        {
            // No creation time is kept, so this is always DateTime.MinValue.
            get { return new DateTime(); }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedTime; }
        }

        public EntryCapability Capability
        {
            get
            {
                // There is no recycle bin, so MoveToRecycleBin and Restore are never offered; the
                // root can only take new entries.
                if (_path.Length == 0)
                    return EntryCapability.NewFolder;
                var capability = EntryCapability.Delete | EntryCapability.Rename | EntryCapability.MoveFile | EntryCapability.CopyFile |
                                 EntryCapability.MoveFolder | EntryCapability.CopyFolder | EntryCapability.ShareLink;
                return this is ICloudFolder ? capability | EntryCapability.NewFolder : capability;
            }
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // The stored hash lets the server report that nothing changed, and a null result
                // is taken to mean that, leaving state as it was. A deleted entry faults the task
                // with CloudFileNotFoundException and also leaves state untouched.
                DropboxAPI.Metadata(_path, _hash, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    if (file != null)
                    {
                        if (file.isDeleted)
                        {
                            tcs.SetException(new CloudFileNotFoundException(_path));
                        }
                        else
                        {
                            OnLoad(file);
                            tcs.SetResult();
                        }
                    }
                    else
                    {
                        //not modified
                        tcs.SetResult();
                    }
                });
            });
        }

        protected virtual void OnLoad(File file)
        {
            _loaded = true;
            // The hash kept here is what the next Load sends.
            _modifiedTime = Convert.ToDateTime(file.modified);
            _hash = file.hash;
        }

        public Task<ICloudEntry> Rename(string name)
        {
            if (_path.Length == 0)
                throw new NotSupportedException("Can not rename root folder");

            // The root check above throws at once, but an empty name or a name ending in a space
            // faults the returned task instead.
            if (name.Length == 0 || name[name.Length - 1] == ' ')
            {
                return Task<ICloudEntry>.Factory.FaultedTask(new CloudInvaildFileNameException());
            }

            // Keeps the parent part: "/a/b.txt" renamed to "c.txt" gives "/a/c.txt". A
            // case-insensitive match returns this without a request, so renaming "b.txt" to
            // "B.txt" changes nothing.
            string newPath = _path.Substring(0, _path.LastIndexOf('/') + 1) + name;
            if (String.Equals(_path, newPath, StringComparison.OrdinalIgnoreCase))
            {
                return Task<ICloudEntry>.Factory.CompletedTask(this);
            }
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Move(_path, newPath, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    // The old path no longer exists, so this object is marked unloaded; the
                    // returned entry is the one to use from here on.
                    _loaded = false;
                    tcs.SetResult(CreateDropBoxEntry(file, _oauth));
                });
            });
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Move(folder, _path.Substring(_path.LastIndexOf('/') + 1));
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            if (_path.Length == 0)
                throw new NotSupportedException("Can not move root folder");

            // The folder argument must be a DropboxFolder or the cast throws. One request goes
            // straight to the new path: moving "/a/x" into "/b" gives "/b/x", and as "y" "/b/y".
            string newPath = ((DropboxFolder)folder)._path + '/' + name;
            if (String.Equals(_path, newPath, StringComparison.OrdinalIgnoreCase))
            {
                return Task<ICloudEntry>.Factory.CompletedTask(this);
            }
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Move(_path, newPath, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    _loaded = false;
                    tcs.SetResult(CreateDropBoxEntry(file, _oauth));
                });
            });
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Copy(folder, Name);
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            if (_path.Length == 0)
                throw new NotSupportedException("Can not copy root folder");

            // Uses the same cast and path building as Move, but there is no same-path check, so a
            // copy onto its own path still goes to the API.
            string newPath = ((DropboxFolder)folder)._path + '/' + name;
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Copy(_path, newPath, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    tcs.SetResult(CreateDropBoxEntry(file, _oauth));
                });
            });
        }

        public Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            if (_path.Length == 0)
                throw new NotSupportedException("Can not delete root folder");

            return Task.Factory.StartNewTCS((tcs) =>
            {
                DropboxAPI.Delete(_path, _oauth)
                    .ContinueWithTCS(tcs, () =>
                {
                    // Marked unloaded once the delete completes; the path itself stays set.
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        public Task<Uri> GetSharedLink()
        {
            return DropboxAPI.Shares(_path, _oauth);
        }

        // The store has no recycle bin.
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

        #endregion

        protected readonly OAuth.OAuthService _oauth;
        /// <summary>
        /// The Dropbox path this entry stands for. An empty path means the root, and Name, Parent
        /// and the new paths are all cut from it at the last slash.
        /// </summary>
        protected readonly string _path;
        protected bool _loaded;
        /// <summary>
        /// Hash from the last loaded metadata, which Load sends; it is null until something is
        /// loaded.
        /// </summary>
        protected string _hash;
        DateTime _modifiedTime;
    }
}

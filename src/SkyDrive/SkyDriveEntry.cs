/*
 * Models one SkyDrive item by its server id, kept exactly as given with no case folding. An entry
 * is either built unloaded from an id, or loaded from a File record whose fields OnLoad copies in.
 * Those fields include the parent id, which Parent turns into a new unloaded folder. Load fetches
 * fresh metadata by id each time, and Rename, Move, Copy and Delete each make one id-based
 * request. Results are wrapped through CreateSkyDriveEntry, which picks the subclass from the
 * item's type string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    internal class SkyDriveEntry : ICloudEntry
    {
        static public SkyDriveEntry CreateSkyDriveEntry(File file, OAuth2.OAuth2Service oauth)
        {
            // Photos, audio, video and notebooks count as files, and albums count as folders. Any
            // other type becomes a plain SkyDriveEntry, which is neither an ICloudFile nor an
            // ICloudFolder.
            if (file.type == "file" || file.type == "photo" || file.type == "audio" || file.type == "video" || file.type == "notebook")
                return new SkyDriveFile(file, oauth);
            else if (file.type == "folder" || file.type == "album")
                return new SkyDriveFolder(file, oauth);
            else
                return new SkyDriveEntry(file, oauth);
        }
        public SkyDriveEntry(File file, OAuth2.OAuth2Service oauth)
        {
            _oauth = oauth;
            _id = file.id;
            OnLoad(file);
        }

        public SkyDriveEntry(string id, OAuth2.OAuth2Service oauth)
        {
            _oauth = oauth;
            _id = id;
            _loaded = false;
        }

        #region ICloudEntry Members

        public string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            get
            {
                // An item with no parent id has no parent.
                if (_parentId == null)
                    return null;
                return new SkyDriveFolder(_parentId, _oauth);
            }
        }

        public DateTime CreateDate
        {
            get { return _createdTime; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedTime; }
        }

        /// <summary>
        /// SkyDrive has no recycle bin here, so MoveToRecycleBin and Restore are not offered.
        /// </summary>
        public virtual EntryCapability Capability
        {
            get
            {
                // Unlike the Dropbox entry, there is no CopyFolder or NewFolder here. The property
                // is virtual, so subclasses can change the set.
                return EntryCapability.Delete | EntryCapability.Rename | EntryCapability.MoveFile | EntryCapability.CopyFile |
                       EntryCapability.MoveFolder | EntryCapability.ShareLink;
            }
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                // No hash is sent, so each Load fetches and reapplies all fields.
                SkyDriveAPI.Get(_id, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    OnLoad(file);
                    tcs.SetResult();
                });
            });
        }

        protected virtual void OnLoad(File file)
        {
            _loaded = true;
            _name = file.name;
            _createdTime = Convert.ToDateTime(file.createdTime);
            _modifiedTime = Convert.ToDateTime(file.updatedTime);
            _parentId = file.parentId;
        }

        public Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // The name goes to the server without any local checks, unlike the Dropbox entry.
                SkyDriveAPI.Rename(name, _id, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    _loaded = false;
                    tcs.SetResult(CreateSkyDriveEntry(file, _oauth));
                });
            });
        }

        public System.Threading.Tasks.Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                // Only folder.Id is used, so any ICloudFolder works as the target without a cast.
                SkyDriveAPI.Move(_id, folder.Id, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    _loaded = false;
                    tcs.SetResult(CreateSkyDriveEntry(file, _oauth));
                });
            });
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                SkyDriveAPI.Copy(_id, folder.Id, _oauth)
                    .ContinueWithTCS(tcs, (file) =>
                {
                    tcs.SetResult(CreateSkyDriveEntry(file, _oauth));
                });
            });
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            // Runs the one-argument Move and then RenameAfter on its task, rather than making a
            // single request as the Dropbox entry does.
            return Move(folder).RenameAfter(name);
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            return Copy(folder).RenameAfter(name);
        }

        public Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                SkyDriveAPI.Delete(_id, _oauth)
                    .ContinueWithTCS(tcs, () =>
                {
                    // Marked unloaded once the delete completes; the id stays set.
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        public Task<Uri> GetSharedLink()
        {
            return SkyDriveAPI.ShareReadLink(_id, _oauth);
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

        #endregion

        protected readonly OAuth2.OAuth2Service _oauth;
        /// <summary>
        /// Server id, passed to each API call; Id returns it unchanged.
        /// </summary>
        protected readonly string _id;
        protected bool _loaded;
        protected string _name;
        protected DateTime _createdTime;
        protected DateTime _modifiedTime;
        /// <summary>
        /// Parent id from the last loaded metadata; it is null until the entry is loaded, or when
        /// the item has no parent.
        /// </summary>
        protected string _parentId;
    }
}

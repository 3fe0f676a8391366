using CloudStorageService.OAuth2;
using System;
using System.Threading;
using System.Threading.Tasks;
#if BCL
using System.Net.Http.Headers;
#else
using Windows.Web.Http.Headers;
#endif


namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveEntry : ICloudEntry
    {
        protected readonly OAuth2Service _oauth;

        protected readonly string _id;

        protected string _parentId;

        protected File _file;

        protected DateTime _modifiedDate;

        protected DateTime _createdDate;

        protected string _name;

        protected bool _loaded;

        protected KnownFolderKey _parentFolderkey;

        protected GoogleDriveFolder _parentFolder;

        public static GoogleDriveEntry CreateGoogleDriveEntry(File file, GoogleDriveFolder parentFolder, string parentId, OAuth2Service oauth)
        {
            if (file.mimeType == GoogleDriveAPI.FolderContentType)
            {
                return new GoogleDriveFolder(file, parentFolder, parentId, oauth);
            }
            else
            {
                return new GoogleDriveFile(file, parentFolder, parentId, oauth);
            }
        }

        public GoogleDriveEntry(File file, string parentId, OAuth2Service oauth)
        {
            _file = file;
            _oauth = oauth;
            _id = file.id;
            _parentId = parentId;
            _modifiedDate = Convert.ToDateTime(_file.modifiedDate);
            _createdDate = Convert.ToDateTime(_file.createdDate);
            _name = file.title;
            _loaded = true;
            _parentFolderkey = KnownFolderKey.Root; //default as root
        }

        public GoogleDriveEntry(string id, KnownFolderKey key, OAuth2Service oauth)
        {
            _id = id;
            _parentFolderkey = key;
            _oauth = oauth;
            _loaded = false;
        }

        public GoogleDriveEntry(File directory, string parentId, OAuth2Service oauth, KnownFolderKey key)
            : this(directory, parentId, oauth)
        {
            _parentFolderkey = key;
        }

        public GoogleDriveEntry(string fileId, string parentId, OAuth2Service oauth)
        {
            _id = fileId;
            _parentId = parentId;
            _oauth = oauth;
            _loaded = false;
        }

        public GoogleDriveEntry(File file, GoogleDriveFolder parentFolder, string parentId, OAuth2Service oauth)
            : this(file, parentId, oauth)
        {
            _parentFolder = parentFolder;
        }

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
                if (_parentFolder == null)
                {//root
                    return null;
                }

                if (_file.labels.trashed)
                {
                    _parentFolderkey = KnownFolderKey.Trash;
                }
                else if (_file.sharedWithMeDate != null)
                {
                    _parentFolderkey = KnownFolderKey.Share;
                }
                else
                {
                    _parentFolderkey = KnownFolderKey.Root;
                }

                return _parentFolder;
            }
        }

        public DateTime CreateDate
        {
            get { return _createdDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        /// <summary>
        /// The trash is reached only by its listing, so MoveToRecycleBin and Restore are not
        /// offered. GoogleDriveAPI.Copy copies one item, so copy is offered for files only.
        /// </summary>
        public EntryCapability Capability
        {
            get
            {
                return EntryCapability.Delete | EntryCapability.Rename | EntryCapability.ShareLink |
                       (this is ICloudFolder ? EntryCapability.NewFolder | EntryCapability.MoveFolder
                                             : EntryCapability.MoveFile | EntryCapability.CopyFile | EntryCapability.Edit);
            }
        }

        public Task Load()
        {
            Action<TaskCompletionSource<VoidTaskResult>> taskCreator = (tcs) =>
            {
                GoogleDriveAPI.Get(_id, _oauth)
                .ContinueWithTCS(tcs, file =>
                {
                    if (file.labels.trashed)
                    {
                        tcs.SetException(new CloudFileNotFoundException(_name));
                    }
                    else
                    {
                        OnLoad(file);
                        tcs.SetResult();
                    }
                });
            };
            return Task.Factory.StartNewTCS(taskCreator);
        }

        protected virtual void OnLoad(File file)
        {
            _loaded = true;
            _file = file;
            _name = file.title;
            _modifiedDate = Convert.ToDateTime(file.modifiedDate);
            _createdDate = Convert.ToDateTime(file.createdDate);
            if (_parentFolder == null)
            {
                if (file.parents.Length > 0)
                {//part of shared div
                    _parentFolder = new GoogleDriveFolder(file.parents[0].id, _oauth);
                    _parentId = file.parents[0].id;
                }
            }
            else
            {
                _parentId = _parentFolder.Id;
            }
        }

        /// <summary>
        /// rename the entry
        /// </summary>
        /// <param name="name">the new name</param>
        /// <returns></returns>
        public Task<ICloudEntry> Rename(string name)
        {
            Action<TaskCompletionSource<ICloudEntry>> taskCreator = (tcs) =>
            {
                GoogleDriveAPI.Rename(_id, name, _oauth)
                .ContinueWithTCS(tcs, file =>
                {
                    _loaded = false;
                    tcs.SetResult(CreateGoogleDriveEntry(file, _parentFolder, _parentId, _oauth));
                });
            };

            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(taskCreator);
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            Action<TaskCompletionSource<ICloudEntry>> taskCreator = (tcs) =>
            {
                // An entry built from an id learns its parent id by loading.
                (_loaded ? Task.Factory.CompletedTask() : Load()).ContinueWithTCS(tcs, () =>
                GoogleDriveAPI.AddParents(_id, folder.Id, _oauth)
                .ContinueWithTCS(tcs, file =>
                {
                    //after add new parent, need remove old parent
                    GoogleDriveAPI.RemoveParents(_id, _parentId, _oauth)
                    .ContinueWithTCS(tcs, () =>
                    {
                        _parentFolder = (GoogleDriveFolder)folder;
                        _parentId = folder.Id;
                        tcs.SetResult(this);
                    });
                }));
            };

            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(taskCreator);
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            Action<TaskCompletionSource<ICloudEntry>> taskCreator = (tcs) =>
            {
                GoogleDriveAPI.Copy(_id, folder.Id, _oauth)
                .ContinueWithTCS(tcs, file =>
                {
                    tcs.SetResult(CreateGoogleDriveEntry(file, folder as GoogleDriveFolder, folder.Id, _oauth));
                });
            };

            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>(taskCreator);
        }

        public Task<ICloudEntry> Move(ICloudFolder folder, string name)
        {
            return Move(folder).RenameAfter(name);
        }

        public Task<ICloudEntry> Copy(ICloudFolder folder, string name)
        {
            return Copy(folder).RenameAfter(name);
        }

        public Task Delete(CancellationToken cancellationToken = new CancellationToken())
        {
            Action<TaskCompletionSource<VoidTaskResult>> taskCreator = (tcs) =>
            {

                GoogleDriveAPI.Delete(_id, _oauth)
                .ContinueWithTCS(tcs, () =>
                {
                    //even the delete is not complete, can not load the file again
                    _loaded = false;
                    tcs.SetResult();
                });
            };
            return Task.Factory.StartNewTCS(taskCreator);
        }

        public Task<Uri> GetSharedLink()
        {
            return GoogleDriveAPI.ShareReadLink(_id, _oauth);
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
    }
}

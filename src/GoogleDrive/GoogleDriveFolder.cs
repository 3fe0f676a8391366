/*
 * Treats a Google Drive folder as a cloud folder, listing, searching and creating entries under
 * the folder id held by the base class. Each operation returns a task built on a completion
 * source. List is Find with no name. Find first fetches the owner's email, then queries the folder
 * and turns the returned items into entries. Creating a file or folder calls the same create API
 * with this folder's id as parent. A file gets a mime type looked up from its name; a folder gets
 * the folder content type. Either way, the result is wrapped with this object as its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudStorageService.OAuth2;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveFolder : GoogleDriveEntry,ICloudFolder, ICloudFolderFind
    {
        /// <summary>
        /// Gives subclasses the base class's file record for this folder.
        /// </summary>
        protected File Directoryinfo
        {
            get { return _file; }
        }

        public GoogleDriveFolder(File directory, string parentId, OAuth2Service oauth, KnownFolderKey key)
            : base(directory, parentId, oauth, key)
        {

        }

        public GoogleDriveFolder(File directory, string parentId, OAuth2Service oauth)
            : base(directory, parentId, oauth)
        {

        }

        /// <summary>
        /// Used when the parent folder object is known, as in CreateFile and CreateFolder.
        /// </summary>
        public GoogleDriveFolder(File directory, GoogleDriveFolder parentFolder, string parentId, OAuth2Service oauth)
            : base(directory, parentFolder, parentId, oauth)
        {
        }

        //create folder root
        public GoogleDriveFolder(string folderId, KnownFolderKey parentFolderkey, OAuth2Service oauth)
            : base(folderId, parentFolderkey, oauth)
        {

        }

        //create folder root
        public GoogleDriveFolder(string folderId, OAuth2Service oauth)
            : base(folderId, null, oauth)
        {

        }

        /// <summary>
        /// Lists the whole folder by calling Find with a null name and passing its entries through
        /// unchanged.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {  
            return TaskFactoryExtension.StartNewTCS<ICloudEntry[]>(Task<ICloudEntry[]>.Factory, tcs =>
            {
                Find(null).ContinueWithTCS(tcs, (entries) =>
                {
                    tcs.SetResult(entries);
                }); 
            }); 
        }

        /// <summary>
        /// Creates the file under this folder's id and wraps the returned record as a file whose
        /// parent is this folder.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return TaskFactoryExtension.StartNewTCS<ICloudFile>(Task<ICloudFile>.Factory, tcs => 
            {
                GoogleDriveAPI.Create(name, _id, CloudMimeTypeMapping.GetMimeType(name), _oauth).ContinueWithTCS(tcs, (file) =>
                    {
                        tcs.SetResult(new GoogleDriveFile(file, this, _id, _oauth));
                    });
            });
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            return TaskFactoryExtension.StartNewTCS<ICloudFolder>(Task<ICloudFolder>.Factory, tcs =>
            {
                GoogleDriveAPI.Create(name, _id, GoogleDriveAPI.FolderContentType, _oauth).ContinueWithTCS(tcs, (file) =>
                {
                    // The new folder is given this folder as its parent object, as CreateFile does.
                    tcs.SetResult(new GoogleDriveFolder(file, this, _id, _oauth));
                });
            });
        }

        /// <summary>
        /// Returns this folder's entries, narrowed to fileName when it is not null. The owner's
        /// email is fetched first because the list query takes it as an argument.
        /// </summary>
        public Task<ICloudEntry[]> Find(string fileName)
        {
            return TaskFactoryExtension.StartNewTCS<ICloudEntry[]>(Task<ICloudEntry[]>.Factory, tcs =>
            {
                //get user email address
                GoogleDriveAPI.GetUserEmail(_parentId, _oauth).ContinueWithTCS(tcs, (ownerEmail) =>
                {
                    string rootId = _id;

                    // For a folder under any key other than Root that has no parent id, the query
                    // gets a null folder id instead of its own. GetEntries receives the same null
                    // and uses it to pick shared items.
                    if (_parentFolderkey != KnownFolderKey.Root && _parentId == null)
                        rootId = null;

                    //query folder content
                    GoogleDriveAPI.List(rootId, fileName, ownerEmail, _oauth, _parentFolderkey).ContinueWith(task =>
                       {
                           switch (task.Status)
                           {
                               //done
                               case TaskStatus.RanToCompletion:
                                   {
                                       //get file content
                                       FileList results = task.Result;

                                       //convert to cloudentry
                                       List<ICloudEntry> entry = GetEntries(results, rootId);

                                       tcs.TrySetResult(entry.ToArray());
                               }
                                   break;

                               // A not-found error yields an empty array. Any other fault passes
                               // all its inner exceptions to the returned task.
                               case TaskStatus.Faulted:
                                   //file not found returns an empty list
                                   if (task.Exception.InnerException is CloudFileNotFoundException)
                                   {
                                       tcs.TrySetResult(new ICloudEntry[] { });
                               }
                                   else
                                       tcs.TrySetException(task.Exception.InnerExceptions);
                                   break;

                               case TaskStatus.Canceled:
                                   // A canceled query cancels the returned task too.
                                   tcs.TrySetCanceled();
                                   break;
                           }
                       }, TaskContinuationOptions.ExecuteSynchronously);
                });
            });
        }

        /// <summary>
        /// Converts items to entries, keeping every item when the key is Root or Trash. Under
        /// Share, an item is kept only when folderId is null and the item has no parents, or when
        /// folderId is set and the item has parents. For example, a parentless item queried with a
        /// null id is kept, but the same item queried with a real id is dropped. Under any other
        /// key, every item is dropped.
        /// </summary>
        private List<ICloudEntry> GetEntries(FileList fileList, string folderId)
        {
            List<ICloudEntry> cloudEntryList = new List<ICloudEntry>();

            for (int i = 0; i < fileList.items.Length; i++)
            {
                if (_parentFolderkey == KnownFolderKey.Root || (_parentFolderkey == KnownFolderKey.Trash) || ((_parentFolderkey == KnownFolderKey.Share) && ((folderId == null) == (fileList.items[i].parents.Length == 0))))
                {
                    // Each entry gets this folder as its parent object and this folder's id as its
                    // parent id, even when folderId was null.
                    cloudEntryList.Add(GoogleDriveEntry.CreateGoogleDriveEntry(fileList.items[i], this, _id, _oauth));
                }
            }

            return cloudEntryList;
        }
    }
}

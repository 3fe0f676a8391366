using System;
using System.IO;

namespace CloudStorageService
{
    /// <summary>
    /// Issue 23889494
    /// The exception throws when:
    ///     1. Save picture to web storage 
    ///     2. Save file to web storage
    /// </summary>
    public class CloudOffice365LackPermissionsException : IOException, ICloudException
    {
        /// <summary>
        /// Derives from IOException, so existing IOException handlers also catch it.
        /// ICloudException marks it as a cloud error.
        /// </summary>
        public CloudOffice365LackPermissionsException() { }
    }
    /// <summary>
    /// Issue 23857059
    /// This exception raised when account enabled MFA but use simeple login.
    /// </summary>
    public class CloudOffice365AccountNoSupportLoginException : IOException, ICloudException
    {
        public CloudOffice365AccountNoSupportLoginException() { }
    }

    /// <summary>
    /// Exception occurs when a admin is setting up a hosted Exchange (Office365) account
    /// sharing point in the admin service is in false mode.
    /// Issue 25894487
    /// </summary>
    public class CloudOffice365MisconfiguredException : IOException, ICloudException
    {
        public CloudOffice365MisconfiguredException() { }
    }

    /// <summary>
    /// Issue 23899137
    /// Occurs when:
    ///     1. Upload file to invalid folder.
    /// </summary>
    public class CloudRestrictedContentException : IOException, ICloudException
    {
        public CloudRestrictedContentException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Issue 23891785
    /// Lots of unknown error, execute on Clould-Box-API.Folder.Create:
    ///     1. Item already exist
    ///     2. Copy folder to other folder
    ///     3. Remove folder
    ///     4. Move folder
    ///     5. Rename folder.
    /// Occurs when:
    ///     1. ViewFolder::RefreshListAsync inside CreateFolder execution flow
    /// </summary>
    public class CloudForbiddenException : IOException, ICloudException
    {
        /// <summary>
        /// Passing a null message makes the base supply its default message.
        /// </summary>
        public CloudForbiddenException(Exception innerException) : base(null, innerException) { }
        public CloudForbiddenException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Issue 23889327
    /// Occurs when:
    ///     1. Rename the file in web storage to name which is too long.(long  file name test)
    ///     2. rename file name bigger than 255 bytes (256 bytes long file name test)
    /// </summary>
    public class CloudNameTooLongException : IOException, ICloudException
    {
        public CloudNameTooLongException(string message, Exception innerException) : base(message, innerException) { }
        public CloudNameTooLongException(Exception innerException) : base(null, innerException) { }
        public CloudNameTooLongException() { }
    }

    /// <summary>
    /// Issue 23890652
    /// Occurs when:
    ///     1. IOExceptions while saving/restoring webStorageBackupFile.json.
    /// </summary>
    public class CloudPathTooLongExceptionWithName : PathTooLongException, ICloudException
    {
        /// <summary>
        /// May be null when a constructor is given null. FileName returns it as stored.
        /// </summary>
        protected string _fileName;

        /// <summary>
        /// Derives from PathTooLongException so handlers for that type still apply.
        /// </summary>
        public CloudPathTooLongExceptionWithName(string fileName)
        {
            this._fileName = fileName;
        }

        public CloudPathTooLongExceptionWithName(string message, string fileName) : base(message)
        {
            this._fileName = fileName;
        }

        public CloudPathTooLongExceptionWithName(string fileName, Exception innerException) : base(null, innerException)
        {
            this._fileName = fileName;
        }

        public CloudPathTooLongExceptionWithName(string message, string fileName, Exception innerException) : base(message, innerException)
        {
            this._fileName = fileName;
        }

        /// <summary>
        /// Gets the name of the invalid path.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }
    }

    /// <summary>
    /// Issue 23885129
    /// Occurs when:
    ///     1. Download shared files to new Web Storage folder
    ///     2. MoveFileAs with target path doesn't exist
    ///     3. Remove folder from share
    ///     4. Initializing account, acquiring shared folders
    /// Fixing Remarks:
    ///     Rethrow FolderNotFoundException if exist execution path doesn't catch
    /// </summary>
    public class CloudFolderNotFoundException : DirectoryNotFoundException, ICloudException
    {
        /// <summary>
        /// Derives from DirectoryNotFoundException so handlers for that type still apply.
        /// </summary>
        public CloudFolderNotFoundException() { }
    }

    public class CloudThumbnailNotFoundException : IOException, ICloudException
    {
        public CloudThumbnailNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        public CloudThumbnailNotFoundException(Exception innerException) : base(null, innerException) { }
        public CloudThumbnailNotFoundException() { }
    }

    public class CloudThumbnailRetryException : IOException, ICloudException
    {
        /// <summary>
        /// Stored as given, with no range check.
        /// </summary>
        private int _delaySeconds;

        public CloudThumbnailRetryException(int delaySeconds, string message, Exception innerException)
            : base(message, innerException)
        {
            _delaySeconds = delaySeconds;
        }

        public CloudThumbnailRetryException(int delaySeconds, Exception innerException) : base(null, innerException)
        {
            _delaySeconds = delaySeconds;
        }

        public CloudThumbnailRetryException(int delaySeconds)
        {
            _delaySeconds = delaySeconds;
        }

        public int DelaySeconds
        {
            get { return _delaySeconds; }
        }
    }

    /// <summary>
    /// Derives from Exception, not IOException, so IOException handlers do not catch it.
    /// </summary>
    public class CloudShellUnknownException : Exception, ICloudException
    {
        public CloudShellUnknownException(int hResult)
        {
            HResult = hResult;
        }

        /// <summary>
        /// Returns the HResult set in the constructor.
        /// </summary>
        public int ErrorCode
        {
            get { return HResult; }
        }
    };

    public class CloudUnspecifiedException : IOException, ICloudException
    {
        public CloudUnspecifiedException(string message) : base(message) { }
    }

    public class CloudInvaildBucketNameException : IOException, ICloudException
    {
        public CloudInvaildBucketNameException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public CloudInvaildBucketNameException(Exception innerException) : base(null, innerException) { }
        public CloudInvaildBucketNameException() { }
    }

    /// <summary>
    /// Exception occur when file are archived.
    /// </summary>
    public class CloudArchiveFileNotSupportedException : IOException, ICloudException
    {
        public CloudArchiveFileNotSupportedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Does not implement ICloudException, so checks on that interface miss it.
    /// </summary>
    public class CloudPreconditionFailedException : IOException
    {
        public CloudPreconditionFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Does not implement ICloudException, so checks on that interface miss it.
    /// </summary>
    public class CloudNotModifiedException : IOException
    {
        public CloudNotModifiedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CloudInternalServerErrorException : IOException, ICloudResumableException
    {
        /// <summary>
        /// ResumableData stays null when this constructor is used.
        /// </summary>
        public CloudInternalServerErrorException(Exception innerException) : base(null, innerException) { }

        #region ICloudResumableException Members

        public CloudInternalServerErrorException(object resumableData, Exception innerException) : this(innerException) { ResumableData = resumableData; }

        public object ResumableData { get; set; }

        #endregion
    }

    public class CloudRequestThrottledException : IOException, ICloudResumableException
    {
        /// <summary>
        /// ResumableData stays null when this constructor is used.
        /// </summary>
        public CloudRequestThrottledException(Exception innerException) : base(null, innerException) { }

        #region ICloudResumableException Members

        public CloudRequestThrottledException(object resumableData, Exception innerException) : this(innerException) { ResumableData = resumableData; }

        public object ResumableData { get; set; }

        #endregion
    }

    // Issue 23896725.
    public class CloudRequestEntityTooLargeException : IOException, ICloudException
    {
        public CloudRequestEntityTooLargeException(Exception innerException) : base(null, innerException) { }
    }

    /// <summary>
    /// Shaped like FileNotFoundException(message, fileName, inner); the name alone gives the
    /// base's message with the name in it.
    /// </summary>
    public class CloudFileNotFoundException : FileNotFoundException, ICloudException
    {
        public CloudFileNotFoundException(string fileName) : base(null, fileName) { }
        public CloudFileNotFoundException(string fileName, Exception innerException) : base(null, fileName, innerException) { }
        public CloudFileNotFoundException(string message, string fileName, Exception innerException) : base(message, fileName, innerException) { }
        public CloudFileNotFoundException(Exception innerException) : base(null, innerException) { }
    }

    public class CloudInvaildFileNameException : IOException, ICloudException
    {
        public CloudInvaildFileNameException() { }
        public CloudInvaildFileNameException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CloudDuplicateFileNameException : IOException, ICloudException
    {
        public CloudDuplicateFileNameException(string message, Exception innerException) : base(message, innerException) { }
        public CloudDuplicateFileNameException(Exception innerException) : base(null, innerException) { }
    }

    /// <summary>
    /// An error the service reported that no other exception maps; without a message, the
    /// service's code is the message.
    /// </summary>
    public class CloudUnknownException : IOException, ICloudException
    {
        public CloudUnknownException(string message, Exception innerException) : base(message, innerException) { }
        public CloudUnknownException(string message, string code, Exception innerException) : base(message ?? code, innerException) { }
    }
}

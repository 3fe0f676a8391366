/*
 * Defines the exception types the cloud storage code throws, grouped into transport failures,
 * unsupported operations, general cloud errors and per-provider errors. Most derive from
 * System.IO.IOException and implement ICloudException, so a handler can catch either the IO base
 * type or the marker interface. The NotSupportedException group, CloudUnauthorizedAccessException,
 * DiskNotEnoughSpaceException and WrongXmlSerializerException do not implement ICloudException.
 * The transport failures also implement ICloudResumableException and carry an opaque ResumableData
 * object, so whatever state the thrower attached reaches the catcher. A few types carry extra
 * read-only values such as two clock times, delete counts or a delay in seconds.
 */
using System;

namespace CloudStorageService
{
	#region HTTP Exceptions
	/// <summary>
	/// Wraps a failed receive. The underlying error travels as the inner exception, and the
	/// optional ResumableData holds resume state.
	/// </summary>
	[Serializable]
	public class CloudReceiveFailureException: System.IO.IOException, ICloudResumableException, ICloudException
	{
		/// <summary>
		/// Passing null as the message makes Message return the framework's default text for this
		/// type, so the real cause must be read from InnerException.
		/// </summary>
		public 	CloudReceiveFailureException (Exception innerException) : base (null, innerException)
		{
		}
		/// <summary>
		/// Chains to the one-argument constructor first, so the inner exception is already set when
		/// ResumableData is assigned. Passing null for resumableData leaves the object as if the
		/// short constructor had been used.
		/// </summary>
		public 	CloudReceiveFailureException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		/// <summary>
		/// Typed as object, so the catcher must know the concrete type to cast to. The public
		/// setter also allows the data to be attached after construction, before the exception is
		/// rethrown.
		/// </summary>
		public object ResumableData { get; set; }
		#endregion
	}

	/// <summary>
	/// Same shape as the receive failure: a null message, the wrapped cause and optional
	/// ResumableData.
	/// </summary>
	[Serializable]
	public class CloudServiceUnavailableException: System.IO.IOException, ICloudResumableException, ICloudException
	{
		public 	CloudServiceUnavailableException (Exception innerException) : base (null, innerException)
		{
		}
		public 	CloudServiceUnavailableException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		public object ResumableData { get; set; }
		#endregion
	}

	/// <summary>
	/// Same resumable shape as the other transport failures, used for a missing network connection.
	/// </summary>
	[Serializable]
	public class CloudNoNetworkConnnectionException: System.IO.IOException, ICloudResumableException, ICloudException
	{
		public 	CloudNoNetworkConnnectionException (Exception innerException) : base (null, innerException)
		{
		}
		public 	CloudNoNetworkConnnectionException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		public object ResumableData { get; set; }
		#endregion
	}

	/// <summary>
	/// Same resumable shape, used when the connection cannot be established.
	/// </summary>
	[Serializable]
	public class CloudConnectFailureException: System.IO.IOException, ICloudResumableException, ICloudException
	{
		public 	CloudConnectFailureException (Exception innerException) : base (null, innerException)
		{
		}
		public 	CloudConnectFailureException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		public object ResumableData { get; set; }
		#endregion
	}

    /// <summary>
    /// Same resumable shape, used when an open connection is closed.
    /// </summary>
    [Serializable]
    public class CloudConnectionClosedException : System.IO.IOException, ICloudResumableException, ICloudException
    {
        public CloudConnectionClosedException(Exception innerException)
            : base(null, innerException)
        {
        }

        public CloudConnectionClosedException(object resumableData, Exception innerException)
            : this(innerException)
        {
            ResumableData = resumableData;
        }

        #region ICloudResumableException 成员
        public object ResumableData { get; set; }
        #endregion
    }

	/// <summary>
	/// Derives from UnauthorizedAccessException, not from IOException or ICloudException, so
	/// handlers that catch either of those do not receive it.
	/// </summary>
	[Serializable]
	public class CloudUnauthorizedAccessException : UnauthorizedAccessException
	{
		public CloudUnauthorizedAccessException ()
		{
		}

		public CloudUnauthorizedAccessException (string message) : base (message)
		{
		}

		public CloudUnauthorizedAccessException (string message, Exception inner) : base (message, inner)
		{
		}
	}

    /// <summary>
    /// Access denial reported as an IOException with an explicit message.
    /// AmazonAccessDeniedException derives from it, so a catch of this type also receives the
    /// Amazon case.
    /// </summary>
    [Serializable]
	public class CloudAccessDeniedException : System.IO.IOException, ICloudException
	{
		public CloudAccessDeniedException (string message)
			: base(message)
		{
		}
    }

    /// <summary>
    /// C# rejects a catch clause for this type if it follows a catch for CloudAccessDeniedException
    /// in the same try, so the derived catch must come first.
    /// </summary>
    [Serializable]
    public class AmazonAccessDeniedException : CloudAccessDeniedException
    {
        public AmazonAccessDeniedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Carries only a message. As a separate type, a handler can tell it apart from
    /// CloudOperationIgnoredByUserException, even though both share the same base.
    /// </summary>
    [Serializable]
	public class CloudOperationCancelledByUserException : System.IO.IOException, ICloudException
	{
		public CloudOperationCancelledByUserException (string message)
			: base (message)
		{
		}
	}

	[Serializable]
	public class CloudOperationIgnoredByUserException : System.IO.IOException, ICloudException
	{
		public CloudOperationIgnoredByUserException (string message)
			: base (message)
		{
		}
	}

	/// <summary>
	/// Same resumable shape as the other transport failures, used for timeouts.
	/// </summary>
	[Serializable]
	public class CloudTimeOutException : System.IO.IOException, ICloudResumableException, ICloudException
	{
		public 	CloudTimeOutException (Exception innerException) : base (null, innerException)
		{
		}
		public 	CloudTimeOutException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		public object ResumableData { get; set; }
		#endregion
	}

	/// <summary>
	/// Same resumable shape, used for keep-alive failures.
	/// </summary>
	[Serializable]
	public class CloudKeepAliveFailureException: System.IO.IOException, ICloudResumableException, ICloudException
	{
		public 	CloudKeepAliveFailureException (Exception innerException) : base (null, innerException)
		{
		}
		public 	CloudKeepAliveFailureException (object resumableData, Exception innerException) : this (innerException)
		{
			ResumableData = resumableData;
		}

		#region ICloudResumableException 成员
		public object ResumableData { get; set; }
		#endregion
	}

	#endregion HTTP Exceptions

	#region Others
	/// <summary>
	/// Keeps both the request time and the server time, so a handler can compute the offset. For
	/// example, a server reading five minutes later than the request gives ServerTime minus
	/// RequestTime of 300 seconds.
	/// </summary>
	[Serializable]
	public class CloudRequestTimeTooSkewedException : System.IO.IOException, ICloudException
	{
		#region Fields and Properties
		/// <summary>
		/// Set only by the constructor. With no setter, both times stay fixed once the exception is
		/// created.
		/// </summary>
		private DateTime _requestTime;
		public DateTime RequestTime
		{
			get
			{
				return _requestTime;
			}
		}
		private DateTime _serverTime;
		public DateTime ServerTime
		{
			get
			{
				return _serverTime;
			}
		}
		#endregion

		public CloudRequestTimeTooSkewedException (DateTime requestTime, DateTime serverTime, string message, Exception innerException)
			: base (message, innerException)
		{
			_requestTime = requestTime;
			_serverTime = serverTime;
		}
    }

    /// <summary>
    /// The message is null and the cause is in the inner exception. It is not resumable itself and
    /// has no ResumableData.
    /// </summary>
    [Serializable]
    public class CloudResumeIncompleteException: System.IO.IOException, ICloudException
    {
        public CloudResumeIncompleteException(Exception innerException)
            : base(null, innerException)
        {
        }
    }
    
    #endregion

    #region Not Support Operation

    /// <summary>
    /// This group derives from NotSupportedException and does not implement ICloudException, so an
    /// ICloudException handler does not catch them. Each has only a parameterless constructor and
    /// the default message.
    /// </summary>
    [Serializable]
    public class CloudCreateFileNotSupportException: NotSupportedException
    {
        public CloudCreateFileNotSupportException()
        {
        }
    }
    
    [Serializable]
	public class CloudUpdateFileNotSupportException : NotSupportedException
	{
		public CloudUpdateFileNotSupportException()
		{
		}
	}

	[Serializable]
	public class CloudCreateFolderNotSupportException : NotSupportedException
	{
		public CloudCreateFolderNotSupportException()
		{
		}
	}

	[Serializable]
	public class CloudShareFolderNotSupportException : NotSupportedException
	{
		public CloudShareFolderNotSupportException()
		{
		}
	}

	[Serializable]
	public class CloudRenameNotSupportException : NotSupportedException
	{
		public CloudRenameNotSupportException()
		{
		}
	}

	[Serializable]
	public class CloudMoveNotSupportException : NotSupportedException
	{
		public CloudMoveNotSupportException()
		{
		}
	}

    [Serializable]
    public class CloudCopyNotSupportException : NotSupportedException
    {
        public CloudCopyNotSupportException()
        {
        }
    }

    [Serializable]
	public class CloudDeleteNotSupportException: NotSupportedException
	{
		public CloudDeleteNotSupportException()
		{
		}
	}
    
    /// <summary>
    /// Constructed without a message, so Message is the default text. CloudName and Length carry
    /// the detail of the rejected search.
    /// </summary>
    [Serializable]
    public class CloudSearchLengthLimitException : NotSupportedException
    {
        #region Fields and properties
        private string _cloudName;
        public string CloudName
        {
            get
            {
                return _cloudName;
            }
        }
        private int _length;
        /// <summary>
        /// Returned exactly as passed in. The constructor does no range check, so zero or negative
        /// values reach the catcher unchanged.
        /// </summary>
        public int Length
        {
            get
            {
                return _length;
            }
        }
        #endregion

        public CloudSearchLengthLimitException(string cloudName, int length)
        {
            _cloudName = cloudName;
            _length = length;
        }
    }

    [Serializable]
    public class CloudSearchInvalidCharactersException : NotSupportedException
    {

        public CloudSearchInvalidCharactersException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// No message is passed, so FileName is the only detail a handler gets.
    /// </summary>
    [Serializable]
    public class CloudFileTypeBlockedException : NotSupportedException
    {
        private string _fileName;

        public CloudFileTypeBlockedException(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }
        }  
    }

    /// <summary>
    /// This group derives directly from Exception rather than IOException, so catch(IOException)
    /// does not receive them, but an ICloudException handler does. Most have only the implicit
    /// parameterless constructor, so the type alone identifies the condition.
    /// </summary>
    [Serializable]
    public class CloudLibraryNotIncludeFolderException : Exception, ICloudException
    {}

    [Serializable]
    public class CloudMoveNotInTheSameServiceException : Exception, ICloudException
    { }

    [Serializable]
    public class NoAppAssociatedToCloudFileException : Exception, ICloudException
    {
        public NoAppAssociatedToCloudFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    
    [Serializable]
    public class LinkFileCantResolveException : Exception, ICloudException
    {
    }

    /// <summary>
    /// One of the few plain-Exception types that carries a caller-supplied message.
    /// </summary>
    [Serializable]
    public class CloudRangeDownloadFailureException : Exception, ICloudException
    {
        public CloudRangeDownloadFailureException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class DropBoxRestoreFolderNotSupportedException : Exception, ICloudException
    {
    }

    [Serializable]
    public class DropboxCloudInvalidRevision : Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonVersionNotEnabledException : Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonRestoreBucketNotSupportedException: Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonDeleteBucketNotSupportException: Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonBucketNotExistException: Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonCreateBucketNotSupportException: Exception, ICloudException
    {
    }

    [Serializable]
    public class AmazonSendFailureException: Exception, ICloudException
    {
    }

    /// <summary>
    /// An IOException that does not implement ICloudException, so handlers keyed on the marker
    /// interface miss it. The cause-wrapping form leaves Message at the default text, while the
    /// other form sets it directly.
    /// </summary>
    [Serializable]
    public class DiskNotEnoughSpaceException: System.IO.IOException
    {
        public DiskNotEnoughSpaceException(Exception innerException)
            : base(null, innerException)
        {
        }

        public DiskNotEnoughSpaceException(string message) : base(message)
        {
        }
    }

    #endregion

    #region Spece Not Enough
    /// <summary>
    /// Same two constructor forms as DiskNotEnoughSpaceException, but this one implements
    /// ICloudException.
    /// </summary>
    [Serializable]
    public class CloudNoEnoughSpaceException : System.IO.IOException, ICloudException
    {
        public CloudNoEnoughSpaceException(Exception innerException) : base(null, innerException)
        {
        }

        public CloudNoEnoughSpaceException(string message) : base(message)
        {}
    }

    #endregion

    #region IO Exceptions
    /// <summary>
    /// Plain Exception subclasses with no message or data. The type alone tells the handler which
    /// condition occurred.
    /// </summary>
    [Serializable]
    public class SharedLinkAlreadyExistsException : Exception, ICloudException
    {
    }

    [Serializable]
    public class CloudUserEmailNotVerifiedException : Exception, ICloudException
    {
    }

    [Serializable]
    public class UploadEnterpriseFileException : Exception, ICloudException
    {
    }

	/// <summary>
	/// Resumable like the other transport failures, so it carries ResumableData through the same
	/// two constructors.
	/// </summary>
	[Serializable]
    public class CloudNameResolutionFailureException : System.IO.IOException, ICloudResumableException, ICloudException
    {
		public CloudNameResolutionFailureException (Exception innerException) : base (null, innerException)
		{
		}

        public CloudNameResolutionFailureException(object resumableData, Exception innerException) : this(innerException)
        {
            ResumableData = resumableData;
        }

        #region ICloudResumableException 成员
        public object ResumableData { get; set; }
        #endregion
    }

	#endregion

	#region Google Cloud

	/// <summary>
	/// create bucket failed with google cloud becaue the bucket name is invalid
	/// </summary>
	[Serializable]
	public class GoogleCloudInvalidBucketNameException : System.IO.IOException, ICloudException
	{
		/// <summary>
		/// Forwards only the message and keeps no inner exception. The same holds for the other
		/// Google Cloud types below.
		/// </summary>
		public GoogleCloudInvalidBucketNameException (string message) : base (message)
		{
		}
	}

	/// <summary>
	/// create bucket failed with google cloud becaue the project ID is invalid
	/// </summary>
	[Serializable]
	public class GoogleCloudInvalidProjectIDException : System.IO.IOException, ICloudException
	{
		public GoogleCloudInvalidProjectIDException (string message) : base (message)
		{
		}
	}

	/// <summary>
	/// create bucket failed with google cloud becaue the length of bucket name exceeds the limitation of 63
	/// </summary>
	[Serializable]
	public class GoogleCloudBucketNameLengthException : System.IO.IOException, ICloudException
	{
		public GoogleCloudBucketNameLengthException (string message) : base (message)
		{
		}
	}

	/// <summary>
	/// create bucket failed with google cloud becaue the bucket name conflicts
	/// </summary>
	[Serializable]
	public class GoogleCloudBucketNameConfilctException : System.IO.IOException, ICloudException
	{
		 public GoogleCloudBucketNameConfilctException (string message) : base (message)
		{
		}	
	}

	/// <summary>
	/// some operations can not succeed for not having right permission
	/// </summary>
	[Serializable]
	public class GoogleCloudAccessDeniedException : System.IO.IOException, ICloudException
	{
		public GoogleCloudAccessDeniedException (string message) : base (message)
		{
		}
	}
	#endregion Google Cloud
	
	#region RackSpace Cloud

	/// <summary>
	/// rackspace openstack api require a valid tenantId, while this is not provided
	/// </summary>
	[Serializable]
	public class InvalidTenantIdException : System.IO.IOException, ICloudException
	{
		/// <summary>
		/// Parameterless, so Message is the default text and the type is the only signal.
		/// </summary>
		public InvalidTenantIdException()
		{
		}
	}

	/// <summary>
	/// rackspace storage located in the uk operate point which requires the UK username and key  
	/// </summary>
	[Serializable]
	public class RackspaceRequireUKAccountException : System.IO.IOException, ICloudException
	{
		public RackspaceRequireUKAccountException()
		{
		}
	}

	/// <summary>
	/// The <String> object container name cannot exceed 256 characters, cannot contain slashes (/), and cannot be this deleted directory: .manifest
	/// </summary>
	[Serializable]
	public class OpenstackContainsInvalidCharacterException : System.IO.IOException, ICloudException
	{
		/// <summary>
		/// The constraint text travels in the message; the type itself stores no name or limit.
		/// </summary>
		public OpenstackContainsInvalidCharacterException (string message) : base (message)
		{
		}
	}
	#endregion RackSpace Cloud

	#region Amazon Cloud

		/// <summary>
		/// Each Amazon bucket exception here passes the caller's message straight to IOException
		/// and keeps no inner exception.
		/// </summary>
		[Serializable]
		public class InvalidBucketNameException : System.IO.IOException, ICloudException
		{
			public InvalidBucketNameException (string message) : base (message)
			{
			}
		}
		
		[Serializable]
		public class InvalidLocationConstraintException : System.IO.IOException, ICloudException
		{
			public InvalidLocationConstraintException (string message) : base (message)
			{
			}
		}

		[Serializable]
		public class BucketNotMatchEndpoint : System.IO.IOException, ICloudException
		{
			public BucketNotMatchEndpoint (string message) : base (message)
			{
			}
		}

	#endregion

	#region Microsoft Azure Cloud

	/// <summary>
	/// try to delete blob with undelete
	/// </summary>
	[Serializable]
	public class AzureUnDeleteBlobException : System.IO.IOException, ICloudException
	{
		/// <summary>
		/// Each Azure exception in this group only forwards a message; the type identifies the
		/// specific storage error.
		/// </summary>
		public AzureUnDeleteBlobException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureNotSupportUnDeleteBlobException : System.IO.IOException, ICloudException
	{
		public AzureNotSupportUnDeleteBlobException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureBlobAlreadyExistsException : System.IO.IOException, ICloudException
	{
		public AzureBlobAlreadyExistsException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureSnapshotsPresentException : System.IO.IOException, ICloudException
	{
		public AzureSnapshotsPresentException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureInvalidQueryParameterValueException : System.IO.IOException, ICloudException
	{
		public AzureInvalidQueryParameterValueException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureConditionHeadersNotSupportedException : System.IO.IOException, ICloudException
	{
		public AzureConditionHeadersNotSupportedException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureBlockListTooLongException : System.IO.IOException, ICloudException
	{
		public AzureBlockListTooLongException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureInternalErrorException : System.IO.IOException, ICloudException
	{
		public AzureInternalErrorException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureContainerNameNotValidException : System.IO.IOException, ICloudException
	{
		public AzureContainerNameNotValidException (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class AzureDeleteFolderInfoException : System.IO.IOException, ICloudException
	{
		/// <summary>
		/// Uses IOException's parameterless constructor, so Message is the default text and the
		/// fields carry the result. The counts are stored as given, not checked against each other:
		/// deleteCount 8 and errorCount 2 are both kept as passed.
		/// </summary>
		public AzureDeleteFolderInfoException (int deleteCount, int errorCount, string sourcePath)
		{
			_deleteCount = deleteCount;
			_errorCount = errorCount;
			_sourcePath = sourcePath;
		}

		private int _deleteCount;
		public int DeleteCount
		{
			get
			{
				return _deleteCount;
			}
		}

		private int _errorCount;
		public int ErrorCount
		{
			get
			{
				return _errorCount;
			}
		}

		private string _sourcePath;
		public string SourcePath
		{
			get
			{
				return _sourcePath;
			}
		}
	}
	#endregion Microsoft Azure Cloud

	#region WebDAV Cloud 
	/// <summary>
	/// Forwards only a message, like the other WebDAV and search types.
	/// </summary>
	[Serializable]
	public class WebDAVContainsInvalidCharacter : System.IO.IOException, ICloudException
	{
		public WebDAVContainsInvalidCharacter (string message) : base (message)
		{
		}
	}

	[Serializable]
	public class WebDAVAccessDeniedException : System.IO.IOException, ICloudException
	{
		public WebDAVAccessDeniedException (string message) : base (message)
		{
		}
	}
	#endregion WebDAV Cloud

    #region Search
    [Serializable]
    public class CloudSearchNotFoundException : System.IO.IOException, ICloudException
    {
        public CloudSearchNotFoundException(string message)
            : base(message)
        {
        }
    }

    #endregion

    #region Cloud Rate Limit
    /// <summary>
    /// Holds the delay the thrower supplied alongside a message and cause. The value is stored
    /// unchecked, so zero or negative numbers pass through as given.
    /// </summary>
    [Serializable]
    public class CloudRateLimitException : System.IO.IOException, ICloudException
    {
        private int _delaySeconds;

        public int DelaySeconds
        {
            get { return _delaySeconds; }
        }

        public CloudRateLimitException(string message, int delaySec, Exception innerException)
            : base(message, innerException)
        {
            _delaySeconds = delaySec;
        }
    }
    #endregion
    /// <summary>
    /// Derives from Exception only, outside both the IOException and ICloudException families, so
    /// handlers for those do not catch it.
    /// </summary>
    [Serializable]
    public class WrongXmlSerializerException : Exception
    {
        public WrongXmlSerializerException()
        {
        }
    }
}

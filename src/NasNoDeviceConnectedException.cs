/*
 * Two ICloudException types that derive directly from Exception and forward only a message, so
 * handlers tell them apart by type.
 */
using System;

namespace CloudStorageService
{
    [Serializable]
	public class NasNoDeviceConnectedException : Exception, ICloudException
    {
        public NasNoDeviceConnectedException(string message) 
			: base(message)
        {
        }
    }

    [Serializable]
    public class UnsupportedTypeToResizeException : Exception, ICloudException
    {
        public UnsupportedTypeToResizeException(string message)
            : base(message)
        {
        }
    }
}

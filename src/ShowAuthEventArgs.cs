/*
 * Event-argument types for an authorization display, where the subclass type tells which event
 * occurred. Only the navigate and exception kinds carry data: a URL to show, or the exception that
 * was raised.
 */
using System;

namespace CloudStorageService
{
    /// <summary>
    /// Carries no data; it is the common type a handler receives before checking the subclass.
    /// </summary>
    public class ShowAuthEventArgs
    {
    }

    public class ShowAuthNavigateEventArgs : ShowAuthEventArgs
    {
        private readonly Uri _uri;

        public ShowAuthNavigateEventArgs(Uri uri)
        {
            _uri = uri;
        }

        public Uri URL
        {
            get { return _uri; }
        }
    }

    public class ShowAuthTryEventArgs : ShowAuthEventArgs
    {

    }

    public class ShowAuthCancelEventArgs : ShowAuthEventArgs
    {
    }

    public class ShowAuthExceptionEventArgs : ShowAuthEventArgs
    {
        private Exception _exception;

        public ShowAuthExceptionEventArgs(Exception exception)
        {
            _exception = exception;
        }

        public Exception Exception
        {
            get { return _exception; }
        }
    }

}

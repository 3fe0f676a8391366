/*
 * Mirrors five System.Net.WebExceptionStatus members by number, so a cast between the two enums
 * keeps each same-named meaning.
 */
namespace CloudStorageService
{
    public enum WebExceptionStatusExtension
    {
	    NameResolutionFailure =  1,
	    ReceiveFailure        =  3,
	    ConnectionClosed      =  8,
	    KeepAliveFailure      = 12,
	    Timeout               = 14,
    }
}

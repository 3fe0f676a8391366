/*
 * Names two HTTP status numbers for comparing against int-cast response statuses.
 */
namespace CloudStorageService
{
    public enum HttpStatusCodeExtension
    {
        ResumeIncomplete = 308,
        RateLimit        = 429,
    }
}

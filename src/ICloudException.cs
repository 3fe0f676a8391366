namespace CloudStorageService
{
    /// <summary>
    /// Marks the exceptions raised by a cloud service, so a caller can catch them as one kind.
    /// </summary>
    public interface ICloudException
    {
    }
}

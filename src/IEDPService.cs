namespace CloudStorageService
{
    /// <summary>
    /// Returns the enterprise domain an entry belongs to.
    /// </summary>
    public interface IEDPService
    {
        string GetDomain(ICloudEntry cloudEntry);
    }
}

namespace CloudStorageService
{
    /// <summary>
    /// The content type of a file from its name's extension.
    /// </summary>
    public static class CloudMimeTypeMapping
    {
        public static string GetMimeType(string name)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(name);
        }
    }
}

namespace CloudStorageService
{
    /// <summary>
    /// Set by the caller to move transfers to its own downloader and uploader; null keeps them in
    /// the services' own requests.
    /// </summary>
    public static class ExternalManager
    {
        public static ITransferExternal ExternalTransfer { get; set; }
    }
}

namespace CloudStorageService
{
    /// <summary>
    /// The result type of a TaskCompletionSource that completes a plain Task.
    /// </summary>
    public struct VoidTaskResult
    {
    }
}

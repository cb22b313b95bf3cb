namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Final results of a manifest download
    /// </summary>
    public enum ManifestResult
    {
        /// <summary>
        /// Success is zero, so an unset or default value reads as Success.
        /// </summary>
        Success,
        DownloadFailed,
        ValidationFailed
    }
}

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Possible download states for the manifest of a given registration
    /// </summary>
    public enum ManifestDownloadStatus
    {
        /// <summary>
        /// NoAttempt is zero, so a newly created status starts as NoAttempt.
        /// </summary>
        NoAttempt,
        Failure,
        Success,
        Waiting
    }
}

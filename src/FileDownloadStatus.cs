namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Possible non-destructive download states for files for a given registration
    /// </summary>
    public enum FileDownloadStatus
    {
        /// <summary>
        /// NoAttempt is zero, so a newly created status starts as NoAttempt.
        /// </summary>
        NoAttempt, //downloading has not been tried yet
        Failure,
        Success,
        Waiting
    }
}

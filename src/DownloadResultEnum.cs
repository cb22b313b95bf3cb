namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Download results related to installable item (ie install and service files)
    /// </summary>
    public enum DownloadResultEnum
    {
        /// <summary>
        /// Success is zero, so an unset or default value reads as Success.
        /// </summary>
        Success,
        DownloadFailed,
        ValidationFailed
    }
}

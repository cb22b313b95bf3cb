namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Download and manifest info for a registration
    /// </summary>
    internal interface IRegistrationStatus
    {
        /// <summary>
        /// Outcome of a manifest download
        /// </summary>
        ManifestDownloadStatus ManifestDownloadStatus { get; set; }

        /// <summary>
        /// Outcome of a content/installable item download
        /// </summary>
        FileDownloadStatus FileDownloadStatus { get; set; }

        /// <summary>
        /// The registration's configuration
        /// </summary>
        IRegistrationConfig RegistrationConfig { get; }

        /// <summary>
        /// The manifest we have now
        /// </summary>
        Manifest Manifest { get; set; }
    }
}

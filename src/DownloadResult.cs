using System;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Implementation of IDownloadResult. This class encapsulates the processed manifest and registration configuration.
    /// </summary>
    internal class DownloadResult : IDownloadResult
    {
        /// <summary>
        /// Initialize a download result 
        /// </summary>
        /// <param name="registration"> Registration configuration that was passed to constructor. </param>
        /// <param name="manifest"> Manifest object that was passed to constructor. </param>
        public DownloadResult(IRegistrationConfig registration, Manifest manifest)
        {
            RegistrationConfig = registration ?? throw new ArgumentNullException(nameof(registration));
            ProcessedManifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            // Defaults to failure, so a result raised before any outcome is recorded never reports
            // success.
            InstallableItemDownloadResult = DownloadResultEnum.DownloadFailed;
        }

        /// <summary>
        /// Determines the result of a download operation
        /// </summary>
        public DownloadResultEnum InstallableItemDownloadResult { get; set; }

        /// <summary>
        /// Gets the registration configuration, which was used to obtain the index path.
        /// </summary>
        public IRegistrationConfig RegistrationConfig { get; private set; }

        /// <summary>
        /// Gets the processed manifest object
        /// </summary>
        public Manifest ProcessedManifest { get; private set; }
    }
}

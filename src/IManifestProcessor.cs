namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Processes a downloaded manifest for a registration
    /// </summary>
    internal interface IManifestProcessor
    {
        /// <summary>
        /// Process the raw manifest of a registration
        /// </summary>
        /// <param name="registrationConfig">Registration configuration</param>
        /// <param name="rawManifest">Manifest as downloaded</param>
        void ProcessManifest(IRegistrationConfig registrationConfig, Manifest rawManifest);
    }
}

using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using System;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Supporting code for registrations that the AutoUpdater class can consume
    /// </summary>
    internal interface IRegistrationConfig
    {
        /// <summary>
        /// Regsitration name
        /// </summary>
        string RegistrationName { get; }

        /// <summary>
        /// CDN URI
        /// </summary>
        string CdnUri { get; }

        /// <summary>
        /// Manifest filename to download from the CDN
        /// </summary>
        string ManifestFilename { get; }

        /// <summary>
        /// Inject a certificate verifier (callback) when talking to the CDN
        /// </summary>
        ISslCertVerifier CdnCertVerifier { get; }

        /// <summary>
        /// Helper object against which manifest content can be verified it has not been tampered with
        /// </summary>
        IJsonSigningVerifier ManifestSignatureVerifier { get; }

        /// <summary>
        /// Helper object which can check if individual downloaded items are properly signed.
        /// </summary>
        IFileSigningVerifier InstallableItemVerifier { get; }

        /// <summary>
        /// A callback which receives information about a specific check call to the plugin
        /// AND, this callback must answer a ReleaseInfo object that will be sent to the plugin
        /// for persisting on the configuration.
        /// </summary>
        Func<IProductUpgradeCheckInfo, IReleaseInfo> ProductUpgradeCheckCallback { get; }

        /// <summary>
        /// Registration reboot settings
        /// </summary>
        RegistrationRebootSettings RegistrationRebootSettings { get; }
    }
}

using System;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    ///     Registration Config object, containing the settings for this registration
    /// </summary>
    public class RegistrationConfig : IRegistrationConfig, IEquatable<RegistrationConfig>
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="registrationName">Registration name</param>
        /// <param name="cdnUri">Uri of the CDN hosting the manifest</param>
        /// <param name="manifestFilename">Manifest Filename - For example, 'CatalogPC.cab'</param>
        /// <param name="cdnCertVerifier">CDN Cert Verifier</param>
        /// <param name="manifestSignatureVerifier">Manifest Signature Verifier</param>
        /// <param name="installableItemVerifier">Installable Item Verifier</param>
        /// <param name="registrationRebootSettings">The RegistrationRebootSettings being used for this instance.</param>
        /// <param name="productUpgradeCheckCallback">
        ///     Callback that receives information about the currently-installed products and can return the release that Auto
        ///     Update should download.
        /// </param>
        public RegistrationConfig(string registrationName, string cdnUri, string manifestFilename, ISslCertVerifier cdnCertVerifier, IJsonSigningVerifier manifestSignatureVerifier,
                                  IFileSigningVerifier installableItemVerifier, RegistrationRebootSettings registrationRebootSettings, Func<IProductUpgradeCheckInfo, IReleaseInfo> productUpgradeCheckCallback)
        {
            // Values are stored as given with no null checks; only RegistrationName takes part in
            // equality and hashing.
            RegistrationName = registrationName;
            CdnUri = cdnUri;
            ManifestFilename = manifestFilename;
            CdnCertVerifier = cdnCertVerifier;
            ManifestSignatureVerifier = manifestSignatureVerifier;
            InstallableItemVerifier = installableItemVerifier;
            RegistrationRebootSettings = registrationRebootSettings;
            ProductUpgradeCheckCallback = productUpgradeCheckCallback;
        }

        /// <inheritdoc />
        public string RegistrationName { get; }

        /// <inheritdoc />
        public string CdnUri { get; }

        /// <inheritdoc />
        public string ManifestFilename { get; }

        /// <inheritdoc />
        public ISslCertVerifier CdnCertVerifier { get; }

        /// <inheritdoc />
        public IJsonSigningVerifier ManifestSignatureVerifier { get; }

        /// <inheritdoc />
        public IFileSigningVerifier InstallableItemVerifier { get; }

        /// <inheritdoc />
        public RegistrationRebootSettings RegistrationRebootSettings { get; }

        /// <inheritdoc />
        public Func<IProductUpgradeCheckInfo, IReleaseInfo> ProductUpgradeCheckCallback { get; }

        #region IEquatable

        /// <inheritdoc />
        public bool Equals(RegistrationConfig that)
        {
            if (that == null)
            {
                return false;
            }

            // Identity rests only on RegistrationName, compared ordinal and case-insensitive, so
            // two configs with different CDNs or verifiers but the same name are equal.
            return ReferenceEquals(this, that) || string.Equals(RegistrationName, that.RegistrationName, StringComparison.OrdinalIgnoreCase);
        }

        #endregion IEquatable

        #region Object overrides

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash uses the same case-insensitive comparer as Equals, so names differing only
            // in case land in the same bucket, and a null name hashes to 0.
            return RegistrationName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(RegistrationName);
        }

        /// <inheritdoc />
        public override bool Equals(object that)
        {
            if (that == null)
            {
                return false;
            }

            if (ReferenceEquals(this, that))
            {
                return true;
            }

            // A subclass instance is never equal to a base RegistrationConfig, because the runtime
            // types must match.
            return that.GetType() == GetType() && Equals((RegistrationConfig) that);
        }

        #endregion Object overrides
    }
}

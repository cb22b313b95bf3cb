/*
 * Checks the installer paths in a downloaded manifest and narrows each product's releases to the
 * one release chosen for this machine. ProcessManifest first rejects the whole manifest if any
 * installable has an empty, script-like, absolute or attribute-invalid FilePath. Then, for each
 * product, it builds a ProductUpgradeCheckInfo for the OS architecture and asks which release to
 * keep. The registration's own callback answers this when set, otherwise the default check given
 * to the constructor. Products are modified in place.
 */
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class ManifestProcessor : IManifestProcessor
    {
        private readonly Func<IProductUpgradeCheckInfo, IReleaseInfo> _DefaultProductVersionCheck;
        /// <summary>
        /// Shared across calls and cleared before each property check, so it only ever holds the
        /// results of the latest installable.
        /// </summary>
        private readonly List<ValidationResult> _ValidationResults;

        public ManifestProcessor(Func<IProductUpgradeCheckInfo, IReleaseInfo> defaultProductVersionCheck)
        {
            _DefaultProductVersionCheck = defaultProductVersionCheck ?? throw new ArgumentNullException(nameof(defaultProductVersionCheck));
            _ValidationResults = new List<ValidationResult>();
        }

        public void ProcessManifest(IRegistrationConfig registrationConfig, Manifest rawManifest)
        {
            if (IsInstallerLocationInvalidInManifest(rawManifest))
            {
                throw new InvalidManifestException("The manifest contains an invalid uri element for one or all of the installable items");
            }

            // filter based on sup type and machine arch
            var sysArch = Environment.Is64BitOperatingSystem ? Architecture.x64 : Architecture.x86;
            rawManifest.Products.ForEach((product) =>
            {
                FilterProductByCriteria(product, registrationConfig, sysArch);
            });
        }

        private bool IsInstallerLocationInvalidInManifest(Manifest rawManifest)
        {
            return rawManifest.Products.Exists(product =>
                product.Releases.Exists(release =>
                    release.Installables.Exists(InvalidUriElements)));
        }

        private bool InvalidUriElements(Manifest.InstallableItem installable)
        {
            if (string.IsNullOrEmpty(installable.FilePath))
                return true;

            // check xss vulnerabilities immediately
            if (installable.FilePath.Contains("javascript:"))
                return true;

            // absolute uris are treated as invalid
            if (Uri.TryCreate(installable.FilePath, UriKind.Absolute, out _))
                return true;

            // Relative paths still go through the data annotation attributes on FilePath, and any
            // validation result marks the path invalid.
            _ValidationResults.Clear();
            Validator.TryValidateProperty(installable.FilePath, new ValidationContext(installable) { MemberName = nameof(Manifest.InstallableItem.FilePath) }, _ValidationResults);
            return _ValidationResults.Count > 0;
        }

        private void FilterProductByCriteria(Manifest.Product product, IRegistrationConfig registrationConfig, Architecture sysArch)
        {
            var productCheckArg = new ProductUpgradeCheckInfo(product, sysArch);
            // A registration's own callback replaces the default check entirely instead of running
            // alongside it.
            IReleaseInfo releaseInfo =
                registrationConfig.ProductUpgradeCheckCallback != null ?
                    registrationConfig.ProductUpgradeCheckCallback(productCheckArg) :
                    _DefaultProductVersionCheck(productCheckArg);

            // A null result means no release applies to this machine, so the product keeps no
            // releases at all.
            if (releaseInfo != null)
            {
                // Keeps only the releases whose Version string equals the chosen one exactly; this
                // is string equality, so "1.2" and "1.2.0" count as different.
                product.Releases.RemoveAll(release => releaseInfo.Version != release.Version);
            }
            else
            {
                // no support, so clean up
                product.Releases = null;
            }
        }
    }
}

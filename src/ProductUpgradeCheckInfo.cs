/*
 * Builds the product's name, upgrade code and usable releases from one manifest product and the
 * machine's architecture. Filtering works in place on the manifest: installables for other
 * architectures are removed from each release's list. Only releases left with at least one
 * installable become ReleaseInfo entries. Two instances are equal when name and upgrade code
 * match, ignoring case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <inheritdoc />
    internal class ProductUpgradeCheckInfo : IProductUpgradeCheckInfo, IEquatable<IProductUpgradeCheckInfo>
    {
        #region Constructor

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="product">Current Product info from Manifest</param>
        /// <param name="sysArchitecture">Current system architecture</param>
        internal ProductUpgradeCheckInfo(Manifest.Product product, Architecture sysArchitecture)
        {
            ProductName = product.Name;
            UpgradeCode = product.UpgradeCode;
            // The list is built once here and never rebuilt.
            ReleasesAvailable = DetermineProbableReleaseCandidates(product, sysArchitecture);
        }

        #endregion Constructor

        #region Properties

        /// <inheritdoc />
        public string ProductName { get; }

        /// <inheritdoc />
        public string UpgradeCode { get; }

        /// <inheritdoc />
        public List<IReleaseInfo> ReleasesAvailable { get; }

        #endregion Properties

        #region Private Methods

        private static List<IReleaseInfo> DetermineProbableReleaseCandidates(Manifest.Product product, Architecture sysArch)
        {
            var releasesAvailable = new List<IReleaseInfo>();
            // Releases are visited in manifest order, so ReleasesAvailable keeps that order with
            // emptied releases left out.
            product.Releases.ForEach(release => TrimAvailableReleasesByArchitecture(release, releasesAvailable, sysArch));
            return releasesAvailable;
        }

        private static void TrimAvailableReleasesByArchitecture(Manifest.Release release, ICollection<IReleaseInfo> releasesAvailable, Architecture sysArch)
        {
            // This mutates the manifest. Take a release with one installable for another
            // architecture, one matching sysArch and one ArchAgnostic: it keeps the last two. A
            // release whose installables all target other architectures ends up empty and is not
            // added.
            release.Installables.RemoveAll(installable => installable.Architecture != sysArch && installable.Architecture != Architecture.ArchAgnostic);
            if (release.Installables.Any())
            {
                releasesAvailable.Add(new ReleaseInfo(release));
            }
        }

        #endregion Private Methods

        #region IEquatable<IProductUpgradeCheckInfo> implementation

        /// <inheritdoc />
        public bool Equals(IProductUpgradeCheckInfo that)
        {
            if (that == null)
            {
                return false;
            }

            if (ReferenceEquals(this, that))
            {
                return true;
            }

            // Both fields are compared ordinally ignoring case, so two null names also count as
            // equal.
            return string.Equals(ProductName, that.ProductName, StringComparison.OrdinalIgnoreCase) && string.Equals(UpgradeCode, that.UpgradeCode, StringComparison.OrdinalIgnoreCase);
        }

        #endregion IEquatable<IProductUpgradeCheckInfo> implementation

        #region Object overrides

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

            // The exact runtime type must match here, whereas the interface overload accepts any
            // IProductUpgradeCheckInfo with the same name and code.
            return that.GetType() == GetType() && Equals((IProductUpgradeCheckInfo) that);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash ignores case as Equals does, so equal objects always hash alike.
            return ((ProductName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(ProductName) : 0) * 397) ^ (UpgradeCode != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(UpgradeCode) : 0);
        }

        #endregion Object overrides
    }
}

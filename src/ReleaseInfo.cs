using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Release Info that is exposed via the callback to indicate a product needs to update instead.
    /// </summary>
    /// <seealso cref="IReleaseInfo" />
    public class ReleaseInfo : IReleaseInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseInfo"/> class.
        /// </summary>
        /// <param name="release">The release.</param>
        internal ReleaseInfo(Manifest.Release release)
        {
            Version = release.Version;
            PackageType = release.PackageType;
            MinimumVersionDependency = release.MinimumUpgradableVersion;
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Gets the type of the package.
        /// </summary>
        public InstallPackageType PackageType { get; }

        /// <summary>
        /// Gets the minimum version dependency.
        /// </summary>
        public string MinimumVersionDependency { get; }

        /// <summary>
        /// Determines whether the specified object is equal to this instance.
        /// </summary>
        /// <param name="that">The release info.</param>
        /// <returns>
        ///   <c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        protected bool Equals(IReleaseInfo that)
        {
            // MinimumVersionDependency is deliberately left out, so releases that differ only in
            // that field compare equal. Version is compared ordinally and is case-sensitive.
            return string.Equals(Version, that.Version) && PackageType == that.PackageType;
        }

        /// <summary>
        /// Determines whether the specified object is equal to this instance.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>
        ///   <c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact runtime type must match. The cast picks the protected IReleaseInfo overload
            // rather than recursing into this method.
            return obj.GetType() == GetType() && Equals((IReleaseInfo)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // 397 is an odd prime multiplier that spreads the Version hash before it is combined
            // with the enum value. A null Version contributes 0.
            return ((Version != null ? Version.GetHashCode() : 0) * 397) ^ ((int)PackageType);
        }
    }
}

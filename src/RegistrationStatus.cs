using System;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// RegistrationStatus overall processing state for a specific registration.
    /// </summary>
    /// <seealso cref="System.IEquatable{IRegistrationStatus}" />
    internal class RegistrationStatus : IRegistrationStatus, IEquatable<RegistrationStatus>
    {
        /// <summary>
        /// Construct a registration status.
        /// </summary>
        /// <param name="registrationConfig"><see cref="IRegistrationConfig"/> a unique registration configuration.</param>
        public RegistrationStatus(IRegistrationConfig registrationConfig)
        {
            // A null config is accepted. Equality and hashing below both handle that case.
            RegistrationConfig = registrationConfig;
            Manifest = null;
        }

        /// <inheritdoc />
        public ManifestDownloadStatus ManifestDownloadStatus { get; set; }

        /// <inheritdoc />
        public FileDownloadStatus FileDownloadStatus { get; set; }

        /// <inheritdoc />
        public IRegistrationConfig RegistrationConfig { get; }

        /// <inheritdoc />
        public Manifest Manifest { get; set; }

        /// <summary>
        /// Equality method to see if this
        /// registration status is equal to
        /// another registration status.
        /// </summary>
        /// <param name="that"> Another registration status. </param>
        /// <returns> True if the registration statuses match, false otherwise. </returns>
        public bool Equals(RegistrationStatus that)
        {
            if (that == null)
            {
                return false;
            }

            // Two statuses are equal when their configs are equal. Manifest and download states
            // are ignored, so a status for the same registration matches whatever its progress.
            return ReferenceEquals(this, that) || Equals(RegistrationConfig, that.RegistrationConfig);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="that"> the other <see cref="System.Object" /> to compare.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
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

            // The exact type must match, so a subclass instance never equals a base instance.
            return that.GetType() == GetType() && Equals((RegistrationStatus)that);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns> A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
        public override int GetHashCode()
        {
            // The hash depends only on the config, to stay consistent with Equals. A null config
            // hashes to 0.
            return RegistrationConfig == null ? 0 : RegistrationConfig.GetHashCode();
        }
    }
}

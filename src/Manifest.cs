/*
 * Describes the update manifest as a data contract. It holds a versioned, titled list of products,
 * each product's releases, and each release's installable files with hash, architecture, arguments
 * and return codes, plus optional reboot settings. JSON member names come from the DataMember
 * attributes rather than the property names, and members marked IsRequired must be present for
 * deserialization to succeed. HasAnyInstallables walks the tree to tell whether there is anything
 * to install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    [DataContract]
    internal class Manifest
    {
        #region Properties

        [DataMember(Name = "version", IsRequired = true)]
        public string Version { get; set; }

        [DataMember(Name = "title", IsRequired = true)]
        public string Title { get; set; }

        [DataMember(Name = "lastModified")]
        public string LastModified { get; set; }

        [DataMember(Name = "supportUrl")]
        public string SupportUrl { get; set; }

        [DataMember(Name = "products", IsRequired = true)]
        public List<Product> Products { get; set; }

        public bool HasAnyInstallables()
        {
            // Null products, null release lists, null releases and null installable lists are
            // skipped, and the result is true as soon as any release of any product holds one
            // installable; Products itself must be non-null.
            return Products.Exists(product => product?.Releases != null && product.Releases.Exists(release => release?.Installables != null && release.Installables.Any()));
        }

        [DataMember(Name = "rebootSettings")]
        public ProductRebootSettings RebootSettings { get; set; }

        #endregion Properties

        [DataContract]
        public class Product
        {
            #region Properties

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "upgradeCode", IsRequired = true)]
            public string UpgradeCode { get; set; }

            [DataMember(Name = "releases", IsRequired = true)]
            public List<Release> Releases { get; set; }

            #endregion Properties
        }

        [DataContract]
        public class Release
        {
            #region Properties

            [DataMember(Name = "version", IsRequired = true)]
            public string Version { get; set; }

            /// <summary>
            /// PackageType is optional, so a release without it keeps the enum's default value.
            /// </summary>
            [DataMember(Name = "packageType")]
            public InstallPackageType PackageType { get; set; }

            [DataMember(Name = "minimumUpgradableVersion")]
            public string MinimumUpgradableVersion { get; set; }

            [DataMember(Name = "installables", IsRequired = true)]
            public List<InstallableItem> Installables { get; set; }

            #endregion Properties
        }

        [DataContract]
        public class InstallableItem
        {
            #region Properties

            /// <summary>
            /// The pattern is checked only where DataAnnotations validation runs, and it is
            /// case-sensitive: setup.msi matches, while setup.MSI and setup.zip do not.
            /// </summary>
            [DataMember(Name = "filePath", IsRequired = true)]
            [RegularExpression(@"^(.+)\.(exe|msi)$")]
            public string FilePath { get; set; }

            [DataMember(Name = "hashType", IsRequired = true)]
            public HashType HashType { get; set; }

            [DataMember(Name = "hash", IsRequired = true)]
            public string Hash { get; set; }

            [DataMember(Name = "architecture", IsRequired = true)]
            public Architecture Architecture { get; set; }

            [DataMember(Name = "arguments")]
            public string Arguments { get; set; }

            [DataMember(Name = "interactiveArguments")]
            public string InteractiveArguments { get; set; }

            [Obsolete]
            [DataMember(Name = "logArguments")]
            public string LogArguments { get; set; }

            [Obsolete]
            [DataMember(Name = "destinationArguments")]
            public string DestinationArguments { get; set; }

            /// <summary>
            /// Initialized so that an installable built in code with new has return codes without
            /// setting them; Success then stays at zero.
            /// </summary>
            [DataMember(Name = "returnCodes")]
            public ReturnCodes ReturnCodes { get; set; } = new ReturnCodes();

            #endregion Properties
        }

        [DataContract]
        public class ReturnCodes
        {
            [DataMember(Name = "success")]
            public int Success { get; set; }

            /// <summary>
            /// Defaults for the non-success codes when the object is created with new.
            /// </summary>
            [DataMember(Name = "rebootRequired")]
            public int RebootRequired { get; set; } = 3010;

            [DataMember(Name = "unsupportedPlatform")]
            public int UnsupportedPlatform { get; set; } = 1633;
        }

        [DataContract]
        public class ProductRebootSettings
        {
            #region Properties

            /// <summary>
            /// Defaults that hold when the settings object is constructed in code: dialog enabled,
            /// nag frequency 720, maximum snoozes -1 and force-reboot time 2.
            /// </summary>
            [DataMember(Name = "rebootDialogEnabled")]
            public bool RebootDialogEnabled { get; set; } = true;
            [DataMember(Name = "snoozeNagFrequency")]
            public int SnoozeNagFrequency { get; set; } = 720;
            [DataMember(Name = "maxSnoozes")]
            public int MaxSnoozes { get; set; } = -1;
            [DataMember(Name = "forceRebootTime")]
            public int ForceRebootTime { get; set; } = 2;

            #endregion Properties
        }
    }
}

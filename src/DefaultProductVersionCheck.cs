using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    public class DefaultProductVersionCheck
    {
        /// <summary>
        /// 39 characters fits a 38-character braced GUID product code plus its terminator.
        /// </summary>
        private const int _ProductCodeStringBuilderSize = 39;
        private const int _ProductVersionStringBuilderSize = 1024;

        private readonly NativeMethods _NativeMethods;

        /// <summary>
        ///     This dictionary collects installed products with the same Upgrade Code
        ///     Each element of the dictionary has:
        ///     Key = product version
        ///     Value = structure {product name, upgrade code, product code, version}
        /// </summary>
        private readonly SortedDictionary<Version, ProductInfo> _InstalledVersions =
            new SortedDictionary<Version, ProductInfo>();

        public DefaultProductVersionCheck(NativeMethods nativeMethods)
        {
            _NativeMethods = nativeMethods ?? throw new ArgumentNullException(nameof(nativeMethods));
        }

        [ExcludeFromCodeCoverage]
        public ProductInfo GetProductInfoFromUpgradeCode(string upgradeCode)
        {
            var version = GetMsiLatestInstalledVersion(upgradeCode);
            // If no valid install is found, an empty ProductInfo is returned; its null
            // ProductVersion makes the callback below return null.
            return version != null ? GetProductNameUpgradeCodeForKey(version) : new ProductInfo();
        }

        public Func<IProductUpgradeCheckInfo, IReleaseInfo> DefaultProductVersionCheckCallback => GetProductInfo;
        
        [ExcludeFromCodeCoverage]
        private IReleaseInfo GetProductInfo(IProductUpgradeCheckInfo productUpgradeCheckInfo) {
            IReleaseInfo selectedRelease = null;
            if (productUpgradeCheckInfo.ReleasesAvailable.Any()) {
                var productInfo = GetProductInfoFromUpgradeCode(productUpgradeCheckInfo.UpgradeCode);
                if (!Version.TryParse(productInfo.ProductVersion, out Version installedProductVersion)
                    || installedProductVersion.CompareTo(new Version(0, 0, 0, 0)) <= 0) {
                    return null;
                }

                // Sort ascending by release version
                productUpgradeCheckInfo.ReleasesAvailable.Sort((a, b) => Version.Parse(a.Version).CompareTo(Version.Parse(b.Version)));

                // Picks the lowest release newer than the installed version whose minimum
                // dependency is met. For example, with 1.2 installed and releases 1.3 (min 1.0)
                // and 2.0 (min 1.3), 1.3 is chosen.
                selectedRelease = productUpgradeCheckInfo.ReleasesAvailable.FirstOrDefault(release =>
                    installedProductVersion < Version.Parse(release.Version) &&
                    installedProductVersion >= Version.Parse(release.MinimumVersionDependency));
            }
            return selectedRelease;
        }

        /// <summary>
        ///     This method gets the maximum latest version of product installed (corresponding to given Upgrade Code) in the
        ///     system.
        ///     Returns:
        ///     version number
        /// </summary>
        internal Version GetMsiLatestInstalledVersion(string upgradeCode)
        {
            // Products found for an earlier upgrade code are dropped first.
            _InstalledVersions.Clear();
            DetermineInstalledProductsWithGivenUpgradeCode(upgradeCode);
            return GetLatestVersionFromSortedDictionary();
        }

        /// <summary>
        ///     This method gets list of installed products with UpgradeCode and their associated Product names.
        ///     It collects this info in a sorted Dictionary for quick sorted access.
        ///     Each element of the dictionary has:
        ///     Key = Program version
        ///     Value = structure {product name and Upgrade Code}
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal void DetermineInstalledProductsWithGivenUpgradeCode(string upgradeCode)
        {
            StringBuilder productCode = new StringBuilder(_ProductCodeStringBuilderSize);
            StringBuilder productName = new StringBuilder();
            StringBuilder productVersion = new StringBuilder(_ProductVersionStringBuilderSize);
            int index = 0;
            // Enumerates related products by increasing index until msi.dll reports no more items;
            // any other error aborts the enumeration.
            while (true)
            {
                int status = _NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, index, productCode);
                if (status != 0)
                {
                    if (status == 259) // ERROR_NO_MORE_ITEMS
                    {
                        // Enum Products complete; exit loop
                        Log.Debug("InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: No more items");
                        break;
                    }

                    // throw Exception for other failures
                    Log.Error(string.Format("InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: error with code {0}. Throwing exception", status));
                    throw new Exception(string.Format("InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: error with code {0}", status));
                }

                string installedProductCode = productCode.ToString();
                status = GetMsiPropertyValue(installedProductCode, "VersionString", productVersion);
                
                Log.Debug(string.Format(
                    "InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: GetMsiPropertyValue DisplayVersion status: {0}",
                    status));
                // Some packages lack VersionString, so ProductVersion is tried instead.
                if (status == 1608) // ERROR_UNKNOWN_PROPERTY; may need to retrieve a different field seen in some older pkgs
                {
                    status = GetMsiPropertyValue(installedProductCode, "ProductVersion", productVersion);
                    Log.Debug(string.Format(
                        "InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: GetMsiPropertyValue ProductVersion status: {0}",
                        status));
                }


                if (status != 0)
                {
                    Log.Error("InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode: Can't get 'ProductVersion' for " +
                              installedProductCode);
                    productVersion.Clear();
                    productVersion.Append("0.0.0.0"); // set version number to zero to mark error
                }

                string installedVersion = productVersion.ToString();

                status = GetMsiPropertyValue(installedProductCode, "ProductName", productName);
                if (status != 0)
                {
                    Log.Error("InstallerUtil.DetermineInstalledProductsWithGivenUpgradeCode:" +
                              "Can't get 'ProductName' for " + installedProductCode);
                    productName.Clear();
                    productName.Append("Unknown");
                }

                // Each entry keeps its own copy of the name, since the buffer is reused for the
                // next product.
                ProductInfo info =
                    new ProductInfo
                    {
                        ProductName = new StringBuilder(productName.ToString()),
                        UpgradeCode = upgradeCode,
                        ProductCode = installedProductCode,
                        ProductVersion = installedVersion
                    };


                // When two products share a version, the first one found is kept.
                if (!productVersion.ToString().Equals("0.0.0.0") && !productName.ToString().Equals("Unknown")
                                                                 && !_InstalledVersions.ContainsKey(
                                                                     ParseVersion(installedVersion)))
                {
                    _InstalledVersions.Add(ParseVersion(installedVersion), info);
                }

                // Next product
                ++index;
            }
        }

        /// <summary>
        ///     <para>
        ///         This is a wrapper for windows native function MsiGetProductInfo which gets properties
        ///         of an Installer product, such as 'ProductName, 'ProductVersion' etc..
        ///     </para>
        ///     <param name="productCode">  a Product GUID or unique Product ID used by MSI to uniquely identify a product.</param>
        ///     <param name="propertyName"> Window's unique Installer Property Name </param>
        ///     <param name="sbBuffer">     Output buffer or target buffer that stores the retrieved property value</param>
        ///     <returns> Returns zero on success; a non-zero error code otherwise</returns>
        /// </summary>
        internal int GetMsiPropertyValue(string productCode, string propertyName, StringBuilder sbBuffer)
        {
            Log.Debug("InstallerUtil.GetMSIPropertyValue: getting property values for product code: " + productCode);
            // A StringBuilder's Length is 0 for a fresh buffer, so the first call usually returns
            // ERROR_MORE_DATA with the required size; the size is then increased by one for the
            // terminator and the call retried.
            int chValueBuf = sbBuffer.Length;
            int status = _NativeMethods.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref chValueBuf);
            if (status == 234) // ERROR_MORE_DATA
            {
                chValueBuf++;
                sbBuffer.EnsureCapacity(chValueBuf);
                status = _NativeMethods.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref chValueBuf);
            }

            return status;
        }

        [ExcludeFromCodeCoverage]
        private Version ParseVersion(string version)
        {
            // Returns null on failure.
            if (!Version.TryParse(version, out Version parsedVersion))
            {
                Log.Error("InstallerUtil: Unable to parse version number - " + version);
            }

            return parsedVersion;
        }

        /// <summary>
        ///     Key of the last element in InstalledVersions sorted dictionary gives maximum or latest version number
        /// </summary>
        [ExcludeFromCodeCoverage]
        private Version GetLatestVersionFromSortedDictionary()
        {
            if (_InstalledVersions == null)
            {
                return null;
            }

            // SortedDictionary keys ascend, so the last key is the highest installed version, or
            // null when empty.
            return _InstalledVersions.Keys.LastOrDefault();
        }

        /// <summary>
        ///     This function gets ProductInfo (product name and UpgradeCode) from Installed Versions dictionary
        ///     Returns:
        ///     an empty ProductInfo, if key is null or not found
        /// </summary>
        internal ProductInfo GetProductNameUpgradeCodeForKey(Version key)
        {
            var info = new ProductInfo();
            if (key == null)
            {
                Log.Error("GetProductNameUpgradeCodeForKey: key is null");
                return info;
            }


            if (_InstalledVersions != null && _InstalledVersions.Count > 0)
            {
                // A missing key leaves info as an empty ProductInfo.
                if (!_InstalledVersions.TryGetValue(key, out info))
                {
                    Log.Error(string.Format("{0}: Unable to retrieve productName/upgradeCode for key: {1}",
                        nameof(GetProductNameUpgradeCodeForKey), key));
                }
            }
            else
            {
                Log.Error("GetProductNameUpgradeCodeForKey: installedVersions dictionary is empty");
            }

            return info;
        }


        public struct ProductInfo
        {
            public StringBuilder ProductName;
            public string UpgradeCode;
            public string ProductCode;
            public string ProductVersion;
        }
    }
}

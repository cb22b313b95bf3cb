/*
 * Feeds manifests built by TestManifests through ManifestProcessor and checks which releases and
 * installables survive. InstalledProduct overrides the msi.dll calls that
 * DefaultProductVersionCheck makes, so the check sees one installed product of a chosen version.
 * Registration builds a RegistrationConfig; when it is given a callback, that callback picks the
 * release instead of the processor's version check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Xunit;
using static Torritix.Client.Framework.AutoUpdate.Tests.TestManifests;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class ManifestAnalysisTests
    {
        /// <summary>
        /// Picks whichever of 0 and 1 is not the running OS's architecture, so ThisArchitecture is
        /// 1 on a 64-bit OS and 0 on a 32-bit one. The value 2 used below is kept on either OS.
        /// </summary>
        private static readonly int OtherArchitecture = Environment.Is64BitOperatingSystem ? 0 : 1;
        private static readonly int ThisArchitecture = 1 - OtherArchitecture;

        /// <summary>
        /// msi.dll as the default version check sees it: one installed product of the given version,
        /// under the given upgrade code or under any.
        /// </summary>
        private class InstalledProduct : NativeMethods
        {
            private readonly string _Version;
            private readonly string _UpgradeCode;

            public InstalledProduct(string version, string upgradeCode = null)
            {
                _Version = version;
                _UpgradeCode = upgradeCode;
            }

            public override int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf)
            {
                // Only index 0 yields a product, and only for the matching upgrade code when one
                // was set. Every other call returns 259 instead of 0, so the caller finds no
                // product there.
                if (iProductIndex > 0 || (_UpgradeCode != null && _UpgradeCode != lpUpgradeCode))
                    return 259;
                lpProductBuf.Clear().Append("{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}");
                return 0;
            }

            public override int MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref int cchValueBuf)
            {
                valueBuf.Clear().Append(property == "ProductName" ? "Product" : _Version);
                return 0;
            }
        }

        private static RegistrationConfig Registration(Func<IProductUpgradeCheckInfo, IReleaseInfo> callback = null)
        {
            return new RegistrationConfig("channel", "https://cdn.example/", "manifest.dll", null, null, null, null, callback);
        }

        [Fact]
        public void DefaultVersionCheck_KeepsLowestNewerReleaseWhoseMinimumIsMet()
        {
            Manifest manifest = Parse(Json(
                Release("2.0.0.0", "1.3.0.0", Installable("b.exe", ThisArchitecture)),
                Release("1.3.0.0", "1.0.0.0", Installable("c.exe", ThisArchitecture)),
                Release("1.1.0.0", "1.0.0.0", Installable("a.exe", ThisArchitecture))));

            new ManifestProcessor(new DefaultProductVersionCheck(new InstalledProduct("1.2.0.0")).DefaultProductVersionCheckCallback)
                .ProcessManifest(Registration(), manifest);

            Assert.Equal(new[] { "1.3.0.0" }, Versions(manifest));
            Assert.True(manifest.HasAnyInstallables());
        }

        [Fact]
        public void DefaultVersionCheck_WithNothingSuitable_OffersNoRelease()
        {
            Manifest manifest = Parse(Json(Release("2.0.0.0", "1.5.0.0", Installable("b.exe", ThisArchitecture))));

            new ManifestProcessor(new DefaultProductVersionCheck(new InstalledProduct("1.2.0.0")).DefaultProductVersionCheckCallback)
                .ProcessManifest(Registration(), manifest);

            Assert.Null(manifest.Products[0].Releases);
            Assert.False(manifest.HasAnyInstallables());
        }

        [Fact]
        public void DefaultVersionCheck_ForAnotherUpgradeCode_ForgetsTheFirstProduct()
        {
            // One processor handles both manifests. The second manifest's upgrade code differs, so
            // the enumeration finds nothing and no release is kept, showing that the product found
            // for the first code is not reused.
            var processor = new ManifestProcessor(new DefaultProductVersionCheck(new InstalledProduct("1.2.0.0", "{11111111-2222-3333-4444-555555555555}")).DefaultProductVersionCheckCallback);
            Manifest installed = Parse(Json(Release("1.3.0.0", "1.0.0.0", Installable("a.exe", ThisArchitecture))));
            Manifest notInstalled = Parse(Json(Release("1.3.0.0", "1.0.0.0", Installable("a.exe", ThisArchitecture))).Replace("11111111", "99999999"));

            processor.ProcessManifest(Registration(), installed);
            processor.ProcessManifest(Registration(), notInstalled);

            Assert.Equal(new[] { "1.3.0.0" }, Versions(installed));
            Assert.Null(Versions(notInstalled));
        }

        [Fact]
        public void ProductInfos_DifferingOnlyInCase_AreOneKey()
        {
            // The two infos differ only in the case of the product name, and the HashSet keeps one
            // of them, so equality and hashing ignore that case.
            string json = Json(Release("1.0.0.0", "1.0.0.0"));
            var infos = new HashSet<IProductUpgradeCheckInfo>
            {
                new ProductUpgradeCheckInfo(Parse(json).Products[0], Architecture.x64),
                new ProductUpgradeCheckInfo(Parse(json.Replace("\"Product\"", "\"PRODUCT\"")).Products[0], Architecture.x64)
            };

            Assert.Single(infos);
        }

        [Theory]
        [InlineData("https://evil.example/setup.exe")]
        [InlineData("x64/javascript:setup.exe")]
        [InlineData("x64/setup.zip")]
        [InlineData("")]
        public void InvalidInstallerPath_RejectsManifest(string filePath)
        {
            // A single bad path next to a valid installable rejects the whole manifest: a full
            // URL, a scheme-like segment, a non-installer extension and an empty path each throw.
            Manifest manifest = Parse(Json(Release("2.0.0.0", "1.0.0.0", Installable("ok.exe", ThisArchitecture), Installable(filePath, ThisArchitecture))));

            Assert.Throws<InvalidManifestException>(() => new ManifestProcessor(info => null).ProcessManifest(Registration(), manifest));
        }

        [Fact]
        public void RegistrationCallback_SeesReleasesForThisMachineAndDecides()
        {
            Manifest manifest = Parse(Json(
                Release("3.0.0.0", "1.0.0.0", Installable("other.msi", OtherArchitecture)),
                Release("2.0.0.0", "1.0.0.0", Installable("other.exe", OtherArchitecture), Installable("any.msi", 2)),
                Release("1.5.0.0", "1.0.0.0", Installable("this.exe", ThisArchitecture))));
            IProductUpgradeCheckInfo seen = null;

            new ManifestProcessor(info => throw new InvalidOperationException("default check used"))
                .ProcessManifest(Registration(info => { seen = info; return info.ReleasesAvailable.Single(release => release.Version == "2.0.0.0"); }), manifest);

            Assert.Equal(new[] { "2.0.0.0", "1.5.0.0" }, seen.ReleasesAvailable.Select(release => release.Version));
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", seen.UpgradeCode);
            Assert.Equal(new[] { "2.0.0.0" }, Versions(manifest));
            // Within the kept release, the other-architecture installable is also removed, leaving
            // only any.msi.
            Assert.Equal(new[] { "any.msi" }, manifest.Products[0].Releases[0].Installables.Select(item => item.FilePath));
        }
    }
}

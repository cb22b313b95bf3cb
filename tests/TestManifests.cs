/*
 * Builds manifest JSON for tests by nesting installables inside releases inside one product, then
 * turns that JSON into a Manifest through ManifestDownload and reads the release versions back.
 */
using System.Linq;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// Manifest JSON for the tests. Architecture: 0 x86, 1 x64, 2 agnostic; hash type 3 is SHA-256.
    /// </summary>
    internal static class TestManifests
    {
        public static string Release(string version, string minimumVersion, params string[] installables)
        {
            // packageType is always 0. The installables are joined with commas, so passing none
            // gives an empty array.
            return $"{{\"version\":\"{version}\",\"packageType\":0,\"minimumUpgradableVersion\":\"{minimumVersion}\",\"installables\":[{string.Join(",", installables)}]}}";
        }

        public static string Installable(string filePath, int architecture, string hash = "00")
        {
            return $"{{\"filePath\":\"{filePath}\",\"hashType\":3,\"hash\":\"{hash}\",\"architecture\":{architecture},\"arguments\":\"/quiet\"}}";
        }

        public static string Json(params string[] releases)
        {
            return "{\"version\":\"1\",\"title\":\"Test manifest\",\"products\":[{\"name\":\"Product\",\"upgradeCode\":\"{11111111-2222-3333-4444-555555555555}\",\"releases\":["
                + string.Join(",", releases) + "]}]}";
        }

        public static Manifest Parse(string json)
        {
            // ManifestDownload is built with two null arguments, and only its JSON conversion is
            // used.
            return new ManifestDownload(null, null).ConvertJsonToManifest(json);
        }

        public static string[] Versions(Manifest manifest)
        {
            // Only the first product is read, and the result is null when its Releases is null.
            return manifest.Products[0].Releases?.Select(release => release.Version).ToArray();
        }
    }
}

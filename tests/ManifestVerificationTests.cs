/*
 * Checks JsonSigningManifestDllVerifier against DLLs built and signed by SignedFiles. A signed DLL
 * yields code 0 along with its embedded JSON. Unsigned, byte-altered or renamed files yield a
 * nonzero code and null JSON. The constructor points the static
 * PeAuthenticodeVerifier.TrustedRootsFile at the test root certificate, and Dispose sets it back
 * to null.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Torritix.Client.Framework.Security;
using Xunit;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class ManifestVerificationTests : IDisposable
    {
        private readonly SignedFiles _Files = new SignedFiles();
        private readonly string _Json = TestManifests.Json(TestManifests.Release("2.0.0.0", "1.0.0.0", TestManifests.Installable("x64/setup.exe", 1)));

        public ManifestVerificationTests()
        {
            PeAuthenticodeVerifier.TrustedRootsFile = _Files.RootsFile;
        }

        public void Dispose()
        {
            PeAuthenticodeVerifier.TrustedRootsFile = null;
            _Files.Dispose();
        }

        private static int Verify(string path, out string json)
        {
            // The verifier works on an open FileLock rather than a path; the lock is released as
            // soon as Verify returns.
            using (var fileLock = new FileLock(path, false))
            {
                return new JsonSigningManifestDllVerifier().Verify(fileLock, out json);
            }
        }

        [Fact]
        public void SignedManifestDll_IsVerifiedAndParsed()
        {
            string signed = _Files.Sign(_Files.ManifestDll("manifest", _Json), "signed.dll");

            Assert.Equal(0, Verify(signed, out string json));
            Assert.Equal(_Json, json);
            Manifest manifest = TestManifests.Parse(json);
            Assert.Equal("Test manifest", manifest.Title);
            Assert.Equal("x64/setup.exe", manifest.Products[0].Releases[0].Installables[0].FilePath);
            Assert.Equal(HashType.Sha256, manifest.Products[0].Releases[0].Installables[0].HashType);
        }

        [Fact]
        public void UnsignedAlteredOrNonDllFiles_AreRefused()
        {
            string unsigned = _Files.ManifestDll("unsigned", _Json);
            string signed = _Files.Sign(unsigned, "signed.dll");
            string altered = Path.Combine(_Files.Folder, "altered.dll");
            byte[] bytes = File.ReadAllBytes(signed);
            int at = new System.Text.UTF8Encoding().GetString(bytes).IndexOf("Test manifest", StringComparison.Ordinal);
            // XOR with 0x20 flips the case of one letter in the title, so one signed byte changes
            // and the signature no longer matches the content.
            bytes[at] ^= 0x20;
            File.WriteAllBytes(altered, bytes);
            string text = Path.Combine(_Files.Folder, "signed.txt");
            // The same signed bytes under a .txt name must be refused with a specific code, so the
            // outcome depends on the file itself and not only on its signature.
            File.Copy(signed, text);

            Assert.NotEqual(0, Verify(unsigned, out string json));
            Assert.Null(json);
            Assert.NotEqual(0, Verify(altered, out json));
            Assert.Null(json);
            Assert.Equal(unchecked((int)0x800B010B), Verify(text, out json));
            Assert.Null(json);
        }

        [Fact]
        public void ManifestLackingRequiredMember_IsRefused()
        {
            // Removing the hash member and its trailing comma must make parsing throw
            // SerializationException, so hash is a required member.
            Assert.Throws<SerializationException>(() => TestManifests.Parse(_Json.Replace("\"hash\":\"00\",", "")));
        }
    }
}

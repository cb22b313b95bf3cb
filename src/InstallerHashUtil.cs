/*
 * Checks a downloaded installer against an expected SHA-256 hash. The file is hashed as a stream,
 * the digest becomes uppercase hex, and the candidate is uppercased before the comparison, so the
 * case of the candidate does not matter.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class InstallerHashUtil
    {
        public static bool CompareInstallerHash(string installerDownloadFilePath, string candidateHash)

        {
            if (File.Exists(installerDownloadFilePath))
            {
                string computedHash = null;
                using (HashAlgorithm hasher = CryptoHelper.CreateHasher(HashType.Sha256))
                using (var fileStream = File.OpenRead(installerDownloadFilePath))
                {
                    // BitConverter yields text like "AB-01-FF", which becomes "AB01FF" once the
                    // dashes are removed.
                    computedHash = BitConverter.ToString(hasher.ComputeHash(fileStream)).Replace("-", String.Empty).ToUpperInvariant();
                }

                if (String.IsNullOrEmpty(computedHash))
                {
                    return false;
                }
                if (computedHash.Equals(candidateHash.ToUpperInvariant()))
                {
                    return true;
                }
                else
                {
                    Log.Info("Hash from installer on disk does not match hash provided by the manifest");
                    return false;
                }
            }
            // A missing file counts as a mismatch.
            Log.Info("Installer does not exist on disk.");
            return false;
        }
    }
}

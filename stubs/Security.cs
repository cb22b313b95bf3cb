// Stand-in for the hosting framework's security library: file locks, hashing, the verifier
// contracts, and an Authenticode verifier that hands on to Debian's osslsigncode.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Client.Framework.Security.Validation;

namespace Torritix.Client.Framework
{
    /// <summary>
    /// Hash algorithms; the values line up with VerificationCodeType.
    /// </summary>
    public enum HashType
    {
        None,
        Md5,
        Sha1,
        Sha256,
        Sha384,
        Sha512
    }
}

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileLock
    {
        string Filepath { get; }
        bool Locked { get; }
        void Lock();
    }

    /// <summary>
    /// Checks the certificate of a TLS server; the signature fits RemoteCertificateValidationCallback.
    /// </summary>
    public interface ISslCertVerifier
    {
        bool Verify(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }

    /// <summary>
    /// Checks a signed file that carries JSON and hands out the JSON; 0 means valid.
    /// </summary>
    public interface IJsonSigningVerifier
    {
        int Verify(IFileLock fileLock, out string validatedText, bool throwExceptions = false);
    }

    public interface IFileSigningVerifier
    {
        DialogCertVerifierResult Verify(IFileLock fileLock, bool throwExceptions = false);
    }

    public interface IIdentities
    {
        void Add(string identity);
        bool Contains(string identity);
    }
}

namespace Torritix.Client.Framework.Security.Validation
{
    /// <summary>
    /// SHA-256 hashes of SubjectPublicKeyInfo structures, as hex, compared without regard to case.
    /// </summary>
    public class SubjectPublicKeyInfoHashes : IIdentities
    {
        private readonly HashSet<string> _Hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string identity) => _Hashes.Add(identity);

        public bool Contains(string identity) => _Hashes.Contains(identity);
    }

    /// <summary>
    /// Requires the signer (leaf) certificate's public key to be one of the given identities.
    /// </summary>
    public class LeafCertConstraints
    {
        public LeafCertConstraints(IIdentities identities)
        {
            Identities = identities ?? throw new ArgumentNullException(nameof(identities));
        }

        public IIdentities Identities { get; }

        public bool IsSatisfiedBy(X509Certificate2 leaf)
        {
            byte[] tbs = DerContent(DerContent(leaf.RawData, 0), 0);
            int pos = 0;
            // tbsCertificate: [0] version (optional), serial, signature, issuer, validity, subject, spki
            if (tbs[0] == 0xA0)
                pos = DerEnd(tbs, pos);
            for (int i = 0; i < 5; i++)
                pos = DerEnd(tbs, pos);
            byte[] spki = new byte[DerEnd(tbs, pos) - pos];
            Array.Copy(tbs, pos, spki, 0, spki.Length);
            using (var sha = SHA256.Create())
            {
                return Identities.Contains(BitConverter.ToString(sha.ComputeHash(spki)).Replace("-", string.Empty));
            }
        }

        private static byte[] DerContent(byte[] der, int pos)
        {
            int start = DerHeaderEnd(der, pos, out int length);
            byte[] content = new byte[length];
            Array.Copy(der, start, content, 0, length);
            return content;
        }

        private static int DerEnd(byte[] der, int pos)
        {
            int start = DerHeaderEnd(der, pos, out int length);
            return start + length;
        }

        private static int DerHeaderEnd(byte[] der, int pos, out int length)
        {
            int first = der[pos + 1];
            if (first < 0x80)
            {
                length = first;
                return pos + 2;
            }
            length = 0;
            for (int i = 0; i < (first & 0x7F); i++)
                length = (length << 8) | der[pos + 2 + i];
            return pos + 2 + (first & 0x7F);
        }
    }
}

namespace Torritix.Client.Framework.Security
{
    public enum DialogCertVerifierResult
    {
        Success,
        Failure
    }

    [Flags]
    public enum VerifierOption
    {
        None = 0,
        IgnorePartialChainError = 0x8,
        IgnoreExpiredCerts = 0x10,
        IgnoreOfflineRevocation = 0x40,
        IgnoreRevocationStatusUnknown = 0x400
    }

    /// <summary>
    /// Outcome of an Authenticode check; each failure carries its HRESULT.
    /// </summary>
    public enum SignatureStatus
    {
        Valid = 0,
        NotSigned = unchecked((int)0x800B0100),
        Invalid = unchecked((int)0x80096010),
        ConstraintsNotMet = unchecked((int)0x800B0111)
    }

    /// <summary>
    /// Holds a file open for reading and against writes while it is locked.
    /// </summary>
    public class FileLock : IFileLock, IDisposable
    {
        private readonly ILog _Log;
        private FileStream _Stream;

        public FileLock(string filepath, bool lockNow, ILog log = null)
        {
            Filepath = filepath ?? throw new ArgumentNullException(nameof(filepath));
            _Log = log;
            if (lockNow)
                Lock();
        }

        public string Filepath { get; }

        public bool Locked => _Stream != null;

        public void Lock()
        {
            if (Locked)
                return;
            _Stream = new FileStream(Filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
            _Log?.Trace("Locked " + Filepath);
        }

        public void Dispose()
        {
            _Stream?.Dispose();
            _Stream = null;
        }
    }

    public static class CryptoHelper
    {
        public static HashAlgorithm CreateHasher(HashType hashType)
        {
            return HashAlgorithm.Create(hashType.ToString().ToUpperInvariant())
                ?? throw new ArgumentOutOfRangeException(nameof(hashType));
        }

        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Hashes the data; returns null on failure unless throwExceptions is set.
        /// </summary>
        public static byte[] GenerateHashBytes(byte[] data, HashType hashType, bool throwExceptions)
        {
            try
            {
                using (var hasher = CreateHasher(hashType))
                {
                    return hasher.ComputeHash(data);
                }
            }
            catch (Exception) when (!throwExceptions)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Checks a PE file's Authenticode signature with `osslsigncode verify`. The roots are the
    /// system bundle unless TrustedRootsFile names a PEM file. With Constraints set, the signer
    /// certificate must satisfy them as well.
    /// </summary>
    public class PeAuthenticodeVerifier
    {
        private readonly bool _IgnoreTimestamp;

        public PeAuthenticodeVerifier() : this(VerifierOption.None, false)
        {
        }

        public PeAuthenticodeVerifier(VerifierOption options, bool ignoreTimestamp)
        {
            Options = options;
            _IgnoreTimestamp = ignoreTimestamp;
        }

        /// <summary>
        /// PEM file of the trusted roots; null for the system bundle.
        /// </summary>
        public static string TrustedRootsFile { get; set; }

        public VerifierOption Options { get; }

        public LeafCertConstraints Constraints { get; set; }

        public SignatureStatus Verify(IFileLock fileLock)
        {
            if (!fileLock.Locked)
                fileLock.Lock();
            string args = $"verify -in \"{fileLock.Filepath}\"";
            if (TrustedRootsFile != null)
                args += $" -CAfile \"{TrustedRootsFile}\"";
            if ((Options & VerifierOption.IgnoreOfflineRevocation) != 0)
                args += " -ignore-cdp";
            if (_IgnoreTimestamp)
                args += " -ignore-timestamp";
            if (RunOsslSignCode(args, out string output) != 0)
                return output.Contains("No signature found") ? SignatureStatus.NotSigned : SignatureStatus.Invalid;
            if (Constraints == null)
                return SignatureStatus.Valid;

            string signaturePath = Path.GetTempFileName();
            try
            {
                File.Delete(signaturePath);
                if (RunOsslSignCode($"extract-signature -in \"{fileLock.Filepath}\" -out \"{signaturePath}\"", out _) != 0)
                    return SignatureStatus.Invalid;
                var signedCms = new SignedCms();
                signedCms.Decode(File.ReadAllBytes(signaturePath));
                return Constraints.IsSatisfiedBy(signedCms.SignerInfos[0].Certificate) ? SignatureStatus.Valid : SignatureStatus.ConstraintsNotMet;
            }
            finally
            {
                File.Delete(signaturePath);
            }
        }

        /// <summary>
        /// 0 when the signature is valid, else the failure's HRESULT.
        /// </summary>
        public int Verify(IFileLock fileLock, bool throwExceptions)
        {
            try
            {
                return (int)Verify(fileLock);
            }
            catch (Exception) when (!throwExceptions)
            {
                return (int)SignatureStatus.Invalid;
            }
        }

        private static int RunOsslSignCode(string arguments, out string output)
        {
            var startInfo = new ProcessStartInfo("osslsigncode", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                output = process.StandardError.ReadToEnd() + standardOutput.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

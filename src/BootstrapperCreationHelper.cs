/*
 * Writes the update manager service executable and its supporting assemblies, all carried as
 * embedded byte arrays, into the product's dependency extraction directory. It then checks the
 * Authenticode signatures of files in that directory against a fixed pair of public key hashes and
 * hands the executable to an installation service. ResolveUpdateManagerService has to run first,
 * because it fills the path properties that InstallService reads. VerifySignatures and
 * DeleteUpdateManagerDependencyFiles work on the directory itself rather than on the path
 * properties, so they see every matching file there, whatever wrote it.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Client.Framework.Security.Validation;
using Torritix.Client.Framework.AutoUpdate.Properties;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Apart from the injected services, the only state is the path properties, which stay null
    /// until ResolveUpdateManagerService assigns them; their setters are public, so a caller can
    /// also point them elsewhere before InstallService runs.
    /// </summary>
    internal class BootstrapperCreationHelper : IBootstrapperCreationHelper
    {
        /// <summary>
        /// Receives the extracted executable path: the first constructor always uses
        /// InstallBootstrapperService, while the second accepts any implementation.
        /// </summary>
        private readonly IBootstrapperInstallationService _BootstrapperInstallationService;
        private readonly string _ProductName;
        private readonly IProductExperienceSettings _ProductExperienceSettings;

        public string BootstrapperExePath { get; set; }
        public string CommonLibDllPath { get; set; }
        public string InterfacesDllPath { get; set; }
        public string DownloaderInterfacesDllPath { get; set; }
        public string DcfInterfacesPath { get; set; }
        public string DcfResourcesPath { get; set; }

        public string DcfUxLibPath { get; set; }
        public string DcfCommonPath { get; set; }
        public string DcfAgentPath { get; set; }
        public string DcfSecurityPath { get; set; }
        public string DcfSecurityInterfacesPath { get; set; }
        public string SystemCollectionsImmutablePath { get; set; }
        public string BouncyCastleCryptoPath { get; set; }
        public string SystemBuffersPath { get; set; }
        public string SystemMemoryPath { get; set; }
        public string SystemNumericsVectorsPath { get; set; }
        public string SystemResourcesExtensionsPath { get; set; }
        public string SystemRuntimeCompilerServicesUnsafePath { get; set; }
        public string UpdateManagerPluginPath { get; set; }

        internal BootstrapperCreationHelper(string productName, IProductExperienceSettings productExperienceSettings)
        {
            // The product name is required because it forms the executable's file name and is
            // passed to InstallAssembly; the settings object is stored without a check.
            _ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            _ProductExperienceSettings = productExperienceSettings;
            _BootstrapperInstallationService = new InstallBootstrapperService();
        }

        // For unit tests
        internal BootstrapperCreationHelper(string productName, IBootstrapperInstallationService bootstrapperInstallationService, IProductExperienceSettings productExperienceSettings)
        {
            _ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            _BootstrapperInstallationService = bootstrapperInstallationService;
            _ProductExperienceSettings = productExperienceSettings;
        }

        public void InstallService()
        {
            // Passes whatever BootstrapperExePath holds at call time, which is null if
            // ResolveUpdateManagerService has not run and no caller has set it.
            Log.Trace("IsInstallServiceSuccess: Install Path is resolved to: " + BootstrapperExePath);
            _BootstrapperInstallationService.InstallAssembly(BootstrapperExePath, _ProductName);
        }

        [ExcludeFromCodeCoverage]
        public void ResolveUpdateManagerService()
        {
            var directoryPath = _ProductExperienceSettings.DependencyExtractionDirectory;
            // The directory ACLs are adjusted before any of the writes below go into the
            // directory.
            HelperMethods.SetAclsForDirectoryAfterCreation(directoryPath);
            // Only the executable's name depends on the product: product "Foo" gives
            // "Foo-UpdateManagerService.exe". Every dependency keeps its fixed assembly file name.
            BootstrapperExePath = Path.Combine(directoryPath, _ProductName + "-UpdateManagerService.exe");
            DcfAgentPath = Path.Combine(directoryPath, "DCF.Agent.dll");
            DcfCommonPath = Path.Combine(directoryPath, "DCF.Common.dll");
            DcfUxLibPath = Path.Combine(directoryPath, "DCF.UxLib.dll");
            DcfResourcesPath = Path.Combine(directoryPath, "DCF.Resources.dll");
            DcfInterfacesPath = Path.Combine(directoryPath, "DCF.Interfaces.dll");
            UpdateManagerPluginPath = Path.Combine(directoryPath, "Torritix.Client.Framework.UpdateManager.Plugin.dll");
            CommonLibDllPath = Path.Combine(directoryPath, "Torritix.Client.Framework.AutoUpdate.Common.dll");
            InterfacesDllPath = Path.Combine(directoryPath, "Torritix.Client.Framework.Plugin.AutoUpdate.Interfaces.dll");
            DownloaderInterfacesDllPath = Path.Combine(directoryPath, "Torritix.Client.Framework.Downloader.Interfaces.dll");
            DcfSecurityPath = Path.Combine(directoryPath, "Torritix.Client.Framework.Security.dll");
            DcfSecurityInterfacesPath = Path.Combine(directoryPath, "Torritix.Client.Framework.Security.Interfaces.dll");
            SystemCollectionsImmutablePath = Path.Combine(directoryPath, "System.Collections.Immutable.dll");
            BouncyCastleCryptoPath = Path.Combine(directoryPath, "BouncyCastle.Crypto.dll");
            SystemBuffersPath = Path.Combine(directoryPath, "System.Buffers.dll");
            SystemMemoryPath = Path.Combine(directoryPath, "System.Memory.dll");
            SystemNumericsVectorsPath = Path.Combine(directoryPath, "System.Numerics.Vectors.dll");
            SystemResourcesExtensionsPath = Path.Combine(directoryPath, "System.Resources.Extensions.dll");
            SystemRuntimeCompilerServicesUnsafePath = Path.Combine(directoryPath, "System.Runtime.CompilerServices.Unsafe.dll");

            // Each write replaces any file already at that path. An exception from one write stops
            // the sequence, leaving the earlier files written and the later ones absent.
            ExtractAssemblyToFile(BootstrapperExePath, Resources.UpdateManagerService);
            ExtractAssemblyToFile(DcfAgentPath, Resources.DcfAgent);
            ExtractAssemblyToFile(DcfCommonPath, Resources.DcfCommon);
            ExtractAssemblyToFile(DcfUxLibPath, Resources.DcfUXLib);
            ExtractAssemblyToFile(DcfResourcesPath, Resources.DcfResources);
            ExtractAssemblyToFile(DcfInterfacesPath, Resources.DcfInterfaces);
            ExtractAssemblyToFile(UpdateManagerPluginPath, Resources.UpdateManagerPlugin);
            ExtractAssemblyToFile(CommonLibDllPath, Resources.AutoUpdateCommon);
            ExtractAssemblyToFile(InterfacesDllPath, Resources.AutoUpdateInterfaces);
            ExtractAssemblyToFile(DownloaderInterfacesDllPath, Resources.DownloaderInterfaces);
            ExtractAssemblyToFile(DcfSecurityPath, Resources.DcfSecurity);
            ExtractAssemblyToFile(DcfSecurityInterfacesPath, Resources.DcfSecurityInterfaces);
            ExtractAssemblyToFile(SystemCollectionsImmutablePath, Resources.SystemCollectionsImmutable);
            ExtractAssemblyToFile(BouncyCastleCryptoPath, Resources.BouncyCastleCrypto);
            ExtractAssemblyToFile(SystemBuffersPath, Resources.SystemBuffers);
            ExtractAssemblyToFile(SystemMemoryPath, Resources.SystemMemory);
            ExtractAssemblyToFile(SystemNumericsVectorsPath, Resources.SystemNumericsVectors);
            ExtractAssemblyToFile(SystemResourcesExtensionsPath, Resources.SystemResourcesExtensions);
            ExtractAssemblyToFile(SystemRuntimeCompilerServicesUnsafePath, Resources.SystemRuntimeCompilerServicesUnsafe);
        }

        [ExcludeFromCodeCoverage]
        public void ExtractAssemblyToFile(string path, byte[] rawBytes)
        {
            // FileMode.Create truncates an existing file or creates a new one, and the stream is
            // disposed even if Write throws. The success trace sits after Write, so it is logged
            // only once the bytes are written.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                fs.Write(rawBytes, 0, rawBytes.Length);
                Log.Trace(" Assembly successfully extracted to " + path);
            }
        }

        public void VerifySignatures(string searchPattern = "*")
        {
            // A null pattern throws here instead of reaching Directory.GetFiles.
            searchPattern = searchPattern ?? throw new ArgumentNullException(nameof(searchPattern));
            // These hashes form the accepted set handed to LeafCertConstraints. A file passes only
            // when the verifier, bound by that constraint, reports SignatureStatus.Valid.
            IIdentities publicKeyHashes = new SubjectPublicKeyInfoHashes();
            publicKeyHashes.Add("7A33DAC2903264ABE7976BFC15A8B7240DBC9858D3A08B7FE3AEEC2FC4081BC7"); //Floating SHA-256 Hash
            publicKeyHashes.Add("301feb2979c8cb75d7474549d06eb3b6f7648eb434d448ab74d53fe6682324cf"); //Torritix Client Applications Hash
            var peAuthenticodeVerifier = new PeAuthenticodeVerifier { Constraints = new LeafCertConstraints(publicKeyHashes) };

            Log.Trace("Using search pattern: " + searchPattern);
            // GetFiles searches only the top level of the extraction directory. With the "*.exe"
            // pattern the update manager passes, the extracted DLLs are not in the list.
            var filesToCheck = Directory.GetFiles(_ProductExperienceSettings.DependencyExtractionDirectory, searchPattern);
            // An empty match is only logged, so the method returns normally with nothing verified.
            if (filesToCheck.Length == 0)
                Log.Info(" No files found in " + _ProductExperienceSettings.DependencyExtractionDirectory + " using search pattern: " + searchPattern);
            foreach (var filename in filesToCheck)
            {
                // Each file is held in a FileLock while it is verified and released before the
                // next one. The first status other than Valid throws InvalidFileSignatureException
                // and leaves the later files unchecked. UpdateManager tests for this exception
                // type when deciding whether to delete the extraction directory.
                using (var lockedFile = new FileLock(filename, true))
                {
                    var sigStatus = peAuthenticodeVerifier.Verify(lockedFile);
                    if (sigStatus != SignatureStatus.Valid)
                    {
                        throw new InvalidFileSignatureException($"{lockedFile.Filepath} : Authenticode validation failed with error code: {sigStatus}");
                    }
                }
            }
        }

        public void DeleteUpdateManagerDependencyFiles()
        {
            DirectoryInfo dependencyDir = new DirectoryInfo(_ProductExperienceSettings.DependencyExtractionDirectory);
            if (dependencyDir.Exists)
            {
                Log.Info($"Deleting UpdateManager Dependency Files At Path {dependencyDir.FullName}");
                // Delete(true) removes the whole extraction directory and everything in it, not
                // just the files ResolveUpdateManagerService wrote. A missing directory is skipped
                // without error.
                dependencyDir.Delete(true);
            }
        }
    }
}

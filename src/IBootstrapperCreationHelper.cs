using System;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.AutoUpdate.Properties;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Holds the on-disk paths of the assemblies the Update Manager Service needs, and the steps
    /// that place, check, install and remove them. ExtractAssemblyToFile writes the bytes given to
    /// it to a path. VerifySignatures only checks files that are already on disk, so extraction has
    /// to come first. With the default "*" pattern, every file it finds is checked.
    /// DeleteUpdateManagerDependencyFiles removes the extracted files again.
    /// </summary>
    internal interface IBootstrapperCreationHelper
    {
        /// <summary>
        /// Bootstrapper Service path
        /// </summary>
        string BootstrapperExePath { get; set; }

        /// <summary>
        /// DCF Common library path
        /// </summary>
        string CommonLibDllPath { get; set; }

        /// <summary>
        /// DCF Interfaces library path
        /// </summary>
        string InterfacesDllPath { get; set; }

        /// <summary>
        /// Downloader Interfaces library path
        /// </summary>
        string DownloaderInterfacesDllPath { get; set; }

        /// <summary>
        /// DCF.Interfaces library path
        /// </summary>
        string DcfInterfacesPath { get; set; }

        /// <summary>
        /// DCF.Resources library path
        /// </summary>
        string DcfResourcesPath { get; set; }

        /// <summary>
        /// DCF.UXLib library path
        /// </summary>
        string DcfUxLibPath { get; set;}

        /// <summary>
        /// DCF.Common library path
        /// </summary>
        string DcfCommonPath { get; set; }

        /// <summary>
        /// DCF.Agent library path
        /// </summary>
        string DcfAgentPath { get; set; }

        /// <summary>
        /// Update Manager Plugin path
        /// </summary>
        string UpdateManagerPluginPath { get; set; }

        /// <summary>
        /// Installs and sets up UpdateManagerService
        /// </summary>
        void InstallService();

        /// <summary>
        /// Resolves the Update Manager Service product key name
        /// </summary>
        void ResolveUpdateManagerService();

        /// <summary>
        /// Extract embedded dlls to .NET Assembly files in AppData
        /// </summary>
        /// <param name="path">Location to save the .NET assemblies</param>
        /// <param name="rawBytes">Buffer to the dll file itself on disk</param>
        void ExtractAssemblyToFile(string path, byte[] rawBytes);

        /// <summary>
        /// Verifies the signatures of the .NET Assemblies on disk
        /// </summary>
        /// <param name="searchPattern">Optional file pattern to pass to GetFiles</param>
        void VerifySignatures(string searchPattern = "*");

        /// <summary>
        /// Delete the .NET assemblies on disk (bootstrapper, DCF, etc.)
        /// </summary>
        void DeleteUpdateManagerDependencyFiles();
    }
}

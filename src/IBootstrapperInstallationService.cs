using System.Configuration.Install;
using System.ServiceProcess;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Microsoft.Win32;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Installs the Update Manager Service from a file path. ServiceName is settable, and
    /// InstallAssembly takes the product name separately.
    /// </summary>
    internal interface IBootstrapperInstallationService
    {
        /// <summary>
        /// Service name for the Update Manager Service
        /// </summary>
        string ServiceName { get; set; }

        /// <summary>
        /// Installs the Update Manager Service
        /// </summary>
        /// <param name="path">Update Manager Service path</param>
        /// <param name="productName">Name of product</param>
        void InstallAssembly(string path, string productName);
    }
}

using System;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Reads, writes and monitors the install status of a product
    /// </summary>
    internal interface IInstallStatusHelper
    {
        /// <summary>
        /// Current install status
        /// </summary>
        InstallStatus InstallStatus { get; set; }

        /// <summary>
        /// Name of the product
        /// </summary>
        string ProductName { get; set; }

        /// <summary>
        /// Reads the install status from the registry
        /// </summary>
        InstallStatus GetInstallStatusRegKey();

        /// <summary>
        /// Writes the install status to the registry
        /// </summary>
        /// <param name="installStatus">Install status to write</param>
        bool SetInstallStatusRegKey(InstallStatus installStatus);

        /// <summary>
        /// Removes the install status from the registry
        /// </summary>
        bool RemoveInstallStatusRegKey();

        /// <summary>
        /// Starts watching for install status changes
        /// </summary>
        void MonitorInstallStatusChanges();

        /// <summary>
        /// Stops watching for install status changes
        /// </summary>
        void StopMonitoringInstallStatusChanges();

        /// <summary>
        /// Raised when the install status changes
        /// </summary>
        event EventHandler<InstallStatusEventArgs> InstallStatusChanged;
    }
}

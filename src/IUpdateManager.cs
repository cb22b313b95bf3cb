using System;
using System.ServiceProcess;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Essential interface for the UpdateManager
    /// </summary>
    internal interface IUpdateManager
    {
        #region events

        /// <summary>
        /// Event that returns the results of installing a file.
        /// </summary>
        event EventHandler<bool> KickoffBootstrapperResultEvent;

        #endregion

        /// <summary>
        /// Indicate if the service was successfully started
        /// </summary>
        bool Success { get; }

        /// <summary>
        /// Entry point for the Update Manager to start downloading and installing items on the client
        /// </summary>
        /// <param name="registrationStatus">Registration status for the product queue</param>
        /// <param name="queueAlreadyExists">Indicates whether item already exists in the registry</param>
        void InstallItems(IRegistrationStatus registrationStatus, bool queueAlreadyExists = false);

        /// <summary>
        /// Stop the service if it is running, then uninstall it.
        /// </summary>
        /// <param name="serviceName">the name of the service to install. This name should be unique.</param>
        /// <returns></returns>
        /// <exception cref="System.Security.SecurityException">Occurs if the user does not have the required access permissions.</exception>
        bool UninstallService(string serviceName);

        /// <summary>
        /// Get the windows service instance.
        /// </summary>
        /// <param name="serviceName">service name to retrieve the windows service instance.</param>
        /// <returns></returns>
        ServiceController GetUpdateManagerService(string serviceName);

        /// <summary>
        /// Install status helper instance for the product
        /// </summary>
        IInstallStatusHelper InstallStatusHelper { get; }

        /// <summary>
        /// Checks if queue already exists in the registry
        /// </summary>
        /// <param name="productName">Name of the product</param>
        /// <returns>If registry contains queue, returns true</returns>
        bool IsQueueInRegistry(string productName);
    }
}

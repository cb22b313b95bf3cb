/*
 * Registers a Windows service that runs the given executable under the LocalSystem account, starts
 * it, and logs whether it reached the Running state. InstallAssembly builds the service name and
 * installs the service through a ServiceInstaller whose parent is a ServiceProcessInstaller. It
 * then commits the install, hands the name to UpdateManagerServiceHelper for further setup, and
 * only after that starts the service. ServiceName is set as a side effect, so callers can read it
 * after the call.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    [ExcludeFromCodeCoverage]
    internal class InstallBootstrapperService : IBootstrapperInstallationService
    {
        public string ServiceName { get; set; }

        [ExcludeFromCodeCoverage]
        public void InstallAssembly(string path, string productName)
        {
            // The service name is derived from the whitespace-free product name, as the readers
            // of the service expect, so two products never share one service entry.
            ServiceName = ExtensionUtils.RemoveWhiteSpace(productName) + "UpdateManagerService";
            // The process installer supplies the account; it takes effect only because it is set
            // below as the service installer's Parent.
            var processInstaller = new ServiceProcessInstaller()
            {
                Account = ServiceAccount.LocalSystem,
                Username = "",
                Password = ""
            };
            // The installer reads the "/assemblypath=" context parameter to learn which executable
            // the service runs.
            var assemblyPath = "/assemblypath=" + path;
            using (var serviceInstaller = new ServiceInstaller()
            {
                Context = new InstallContext("", new[] { assemblyPath }),
                DisplayName = productName + " - UpdateManagerService",
                Description = "A windows service that handles the auto update of " + productName,
                ServiceName = ServiceName,
                StartType = ServiceStartMode.Automatic,
                Parent = processInstaller
            })
            {
                // Install and Commit must share this state dictionary, and Commit only follows an
                // Install that returned.
                var state = new ListDictionary();
                serviceInstaller.Install(state);
                serviceInstaller.Commit(state);
                UpdateManagerServiceHelper.SetupAdditionalParams(ServiceName);
                using (var serviceController = new ServiceController(ServiceName))
                {
                    serviceController.Start();
                    // Waits up to 20 seconds for the service to report Running; the status read
                    // afterwards chooses which message is logged.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        Log.Info("The " + productName + " - UpdateManager Service is now running");
                    }
                    else
                    {
                        Log.Info("The " + productName + " - UpdateManager Service service was installed, but is not running");
                    }
                }
            }
        }
    }
}

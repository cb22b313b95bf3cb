/*
 * Turns the installables of a registration manifest into a queue of execution entries and encrypts
 * it with DPAPI under a fresh random seed. It stores the queue in a fixed registry key, then has
 * the bootstrapper helper extract, signature-check and install the update manager service. The
 * queue value is named after the product name with whitespace removed, alongside a seed value and
 * a logging directory value, and every reader recomputes the DPAPI entropy from the stored seed.
 * The outcome is reported through the install status registry value and
 * KickoffBootstrapperResultEvent. Separate methods check whether a queue exists and stop and
 * uninstall a named service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class UpdateManager : IUpdateManager
    {
        /// <summary>
        /// Opened under whichever base key RegistryHelper returns for the architecture. This one
        /// key holds the queues of all products, told apart by value name.
        /// </summary>
        private const string QueueRegistryLocation = @"Software\Torritix\AutoUpdatePlugin\Bootstrapper";

        private readonly Architecture _Architecture;
        private readonly IProductExperienceSettings _ProductExperienceSettings;
        private string ProductName { get; }
        private IBootstrapperCreationHelper BootstrapperCreationHelper { get; }
        /// <summary>
        /// Raised at the end of each InstallItems() run, with true on success and false after any
        /// failure in extraction, verification or installation.
        /// </summary>
        public event EventHandler<bool> KickoffBootstrapperResultEvent;
        public IInstallStatusHelper InstallStatusHelper { get; }
        public bool Success { get; set; }

        public UpdateManager(string productName, IProductExperienceSettings productExperienceSettings)
        {
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            _ProductExperienceSettings = productExperienceSettings;
            // Reads the OS architecture once. Every later registry access by this instance uses
            // that stored value, except IsQueueInRegistry, which reads the architecture again.
            BootstrapperCreationHelper = new BootstrapperCreationHelper(productName, productExperienceSettings);
            _Architecture = HelperMethods.GetOsArchitecture();
            InstallStatusHelper = new InstallStatusHelper(productName,_Architecture);
        }

        // This constructor is used for unit tests
        internal UpdateManager(string productName, IBootstrapperCreationHelper bootstrapperCreationHelper, IProductExperienceSettings productExperienceSettings)
        {
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            _ProductExperienceSettings = productExperienceSettings;
            BootstrapperCreationHelper = bootstrapperCreationHelper;
            _Architecture = HelperMethods.GetOsArchitecture();
            InstallStatusHelper = new InstallStatusHelper(productName, _Architecture);
        }

        //This constructor is used for tests
        internal UpdateManager(string productName, IBootstrapperCreationHelper bootstrapperCreationHelper, IInstallStatusHelper installStatusHelper)
        {
            // Leaves _ProductExperienceSettings null and _Architecture at its default value.
            // IsQueueInRegistry reads the architecture itself, so it does not rely on the field.
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            BootstrapperCreationHelper = bootstrapperCreationHelper;
            InstallStatusHelper = installStatusHelper;
        }

        /// <inheritdoc cref="IUpdateManager.InstallItems"/>
        [ExcludeFromCodeCoverage]
        public void InstallItems(IRegistrationStatus registrationStatus,bool queueAlreadyExists = false)
        {

            
            // With queueAlreadyExists true, the stored queue is reused and registrationStatus is
            // never read, not even for null. A failure while building or saving the queue
            // propagates from here before the status is touched. Only once the queue is in place
            // is the status set to InstallPending.
            if (!queueAlreadyExists)
            {
                CreateExecutionQueue(registrationStatus ?? throw new ArgumentNullException(nameof(registrationStatus)));
            }
            InstallStatusHelper.SetInstallStatusRegKey(InstallStatus.InstallPending);
            InstallItems();
        }

        public void InstallItems()
        {
            try
            {
                // The order matters: ResolveUpdateManagerService fills the paths and writes the
                // files, VerifySignatures checks the executables just written, and InstallService
                // uses BootstrapperExePath. Any exception skips the remaining steps and lands in
                // the catch block.
                BootstrapperCreationHelper.ResolveUpdateManagerService();
                BootstrapperCreationHelper.VerifySignatures("*.exe");
                BootstrapperCreationHelper.InstallService();
            }
            catch (Exception ex)
            {
                Log.Error(@"Exception while trying to setup the install agent.");
                Log.Trace(ex.ToString());
                // The failure cleanup runs whichever step failed: it removes this product's queue
                // values, marks the install as failed and deletes the additional service
                // parameters. DeleteExecutionQueueFromRegistry logs its own errors, so it does not
                // stop the steps after it.
                DeleteExecutionQueueFromRegistry();
                InstallStatusHelper.SetInstallStatusRegKey(InstallStatus.InstallFailed);
                UpdateManagerServiceHelper.DeleteAdditionalParams(ProductName);
                // Delete EUM Extraction files if SigVerify failed.
                if (ex is InvalidFileSignatureException)
                {
                    BootstrapperCreationHelper.DeleteUpdateManagerDependencyFiles();
                }
                // Success is assigned inside the argument list of a null-conditional call. It is
                // therefore updated only when the event has at least one subscriber; with none, it
                // keeps its previous value.
                KickoffBootstrapperResultEvent?.Invoke(this, Success = false);
                return;
            }
            KickoffBootstrapperResultEvent?.Invoke(this, Success = true);
        }

        private void DeleteExecutionQueueFromRegistry()
        {
            try
            {
                // Matching uses the whitespace-free name with Contains. For product "My App", the
                // values "MyApp", "MyAppSeed" and "MyAppLoggingRootDirectory" are all removed,
                // together with any other value whose name contains "MyApp".
                var productName = ExtensionUtils.RemoveWhiteSpace(ProductName);
                // Opening with true requests write access, which DeleteValue requires. A missing
                // key means there is nothing to delete.
                using (var rk = RegistryHelper.GetRegBaseKey(_Architecture).OpenSubKey(QueueRegistryLocation, true))
                {
                    if (rk == null)
                    {     
                        Log.Trace("Execution queue not found in registry.");
                        return;
                    }
                    foreach (var registryValue in rk.GetValueNames())
                    {
                        if (!string.IsNullOrEmpty(registryValue) && registryValue.Contains(productName))
                        {
                            rk.DeleteValue(registryValue);
                            Log.Trace("Deleted " + registryValue + " in registry for " + productName + ".");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so an exception here does not escape the
                // failure path of InstallItems that calls it.
                Log.Error("Error while cleaning up execution queue in registry");
                Log.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// Converts the installables of the registration manifest into a queue of install candidates,
        /// then saves the install candidates into the registry as an execution queue
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void CreateExecutionQueue(IRegistrationStatus registrationStatus)
        {
            var installCandidates=InstallablesToExecQueue(registrationStatus);
            CreateExecQueueInRegistry(installCandidates);
        }

        /// <summary>
        /// This method will convert the manifest into a queue of executable items
        /// </summary>
        private Queue<ExecutionInfo> InstallablesToExecQueue(IRegistrationStatus registrationStatus)
        {
            var execQueue = new Queue<ExecutionInfo>();
            var manifest = registrationStatus.Manifest;
            // Flattens every installable of every release of every product, in manifest order,
            // into one lazy sequence. Count() and the foreach below each enumerate it.
            var installables = manifest.Products.SelectMany(p => p.Releases).SelectMany(r => r.Installables);
            // Reboot settings come from the registration config when present, otherwise from the
            // manifest, otherwise from a default ProductRebootSettings.
            var rebootSettings = ConvertToManifestRebootSettings(registrationStatus.RegistrationConfig.RegistrationRebootSettings) 
                                 ?? manifest.RebootSettings ?? new Manifest.ProductRebootSettings();
            Log.Trace(string.Format("InstallablesToExecQueue adding {0} entries", installables.Count()));
            foreach (var installableItem in installables)
            {
                // Print Dump Informations for debugging
                Log.Debug(installableItem.Hash ?? "item hash is null");
                Log.Debug(installableItem.Arguments ?? "item args are null");
                Log.Debug(installableItem.LogArguments ?? "item log args are null");
                Log.Debug(installableItem.ReturnCodes == null ? "item return codes is null" : "return codes not null");

                // Only the file name of the manifest path is kept and rooted in the downloads
                // directory, so "bin/setup.msi" becomes setup.msi inside
                // InstallerDownloadsDirectory; Path.GetFileName returns null only for a null path,
                // which throws InvalidOperationException. Reboot times go from minutes to seconds:
                // a SnoozeNagFrequency of 10 gives 600, a ForceRebootTime of 5 gives 300, and a
                // ForceRebootTime of 0 is replaced by 2, giving 120.
                var executionItem = new ExecutionInfo
                {
                    FilePath = Path.Combine(_ProductExperienceSettings.InstallerDownloadsDirectory,
                                           Path.GetFileName(installableItem.FilePath) ?? throw new InvalidOperationException()),
                    HashType = installableItem.HashType,
                    Hash = installableItem.Hash,
                    Architecture = installableItem.Architecture,
                    Arguments = GetInstallerArguments(installableItem),
                    SnoozeNagFrequency = rebootSettings.SnoozeNagFrequency * 60,   //converting minutes to seconds
                    MaxSnoozes = rebootSettings.MaxSnoozes,
                    ForceRebootTime = (rebootSettings.ForceRebootTime == 0 ? 2 : rebootSettings.ForceRebootTime) * 60,  //converting minutes to seconds,
                    RebootEnabled = rebootSettings.RebootDialogEnabled
                };
                execQueue.Enqueue(executionItem);
            }
            return execQueue;
        }

        private string GetInstallerArguments(Manifest.InstallableItem installableItem)
        {

            // Interactive installs use InteractiveArguments when it is set, otherwise the plain
            // Arguments alone. In this mode LogArguments and DestinationArguments are not added.
            if (_ProductExperienceSettings.AllowInteractiveInstalls)
            {
                return string.IsNullOrWhiteSpace(installableItem.InteractiveArguments) ? 
                    installableItem.Arguments : 
                    installableItem.InteractiveArguments;
            }

            // Null parts concatenate as empty strings, and Trim strips only the ends. Arguments
            // "/q", no LogArguments and DestinationArguments "/d" therefore give "/q  /d" with two
            // inner spaces, while three nulls give an empty string.
            return  (installableItem.Arguments + " " + 
                     installableItem.LogArguments + " " + 
                     installableItem.DestinationArguments).Trim();

        }

        private Manifest.ProductRebootSettings ConvertToManifestRebootSettings(RegistrationRebootSettings registrationRebootSettings)
        {
            // Returning null lets the caller's ?? chain fall through to the manifest's settings.
            if (registrationRebootSettings == null)
            {
                return null;
            }
            return new Manifest.ProductRebootSettings
            {
                RebootDialogEnabled = registrationRebootSettings.RebootDialogEnabled,
                SnoozeNagFrequency = registrationRebootSettings.SnoozeNagFrequency,
                MaxSnoozes = registrationRebootSettings.MaxSnoozes,
                ForceRebootTime = registrationRebootSettings.ForceRebootTime
            };
        }
        /// <summary>
        /// Appends the install candidates to any existing execution queue and saves the
        /// protected queue in the registry.
        /// </summary>
        private void CreateExecQueueInRegistry(Queue<ExecutionInfo> installCandidates)
        {
            // CreateSubKey opens the key or creates it, with read/write access to the subtree; a
            // null result is turned into an exception below.
            using (var rk = RegistryHelper.GetRegBaseKey(_Architecture)
                    .CreateSubKey(QueueRegistryLocation, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (rk == null)
                {
                    Log.Error($"Could not open or create key: {QueueRegistryLocation}");
                    throw new Exception($"Could not open or create key: {QueueRegistryLocation}");
                }

                try
                {
                    // append installCandidates to any pre-existing Execution queue
                    installCandidates = AppendDownloadsToExistingQueue(rk, installCandidates);
                    // A new 32-byte seed is drawn on every save, and its SHA-256 hash serves as
                    // the DPAPI optional entropy. The seed is stored unencrypted next to the queue
                    // so readers can recompute the entropy. Because any existing queue was
                    // decrypted above, the merged queue is re-encrypted under the new seed.
                    byte[] hashSeed = CryptoHelper.GenerateRandomBytes(32);
                    byte[] inputKeyingMaterial = CryptoHelper.GenerateHashBytes(hashSeed, HashType.Sha256, true);

                    // LocalMachine scope binds the data to this machine rather than to the current
                    // user, so a process under another account on it can unprotect the data with
                    // the same entropy.
                    byte[] encryptedInstallCandidates = ProtectedData.Protect(installCandidates.ToByteArray(), 
                                                                                inputKeyingMaterial, 
                                                                                DataProtectionScope.LocalMachine);

                    // The value names use the whitespace-free product name, as readers and cleanup
                    // do.
                    string productName = ExtensionUtils.RemoveWhiteSpace(ProductName);
                    // The seed and queue values must stay paired: GetUnprotectedExistingQueue
                    // needs both and returns null if either is missing.
                    rk.SetValue(productName + "Seed", hashSeed, RegistryValueKind.Binary);
                    rk.SetValue(productName, encryptedInstallCandidates, RegistryValueKind.Binary);
                    rk.SetValue(productName + "LoggingRootDirectory",
                                _ProductExperienceSettings.UpdateManagerLoggingRootDirectory, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    Log.Error(
                        @"An error occurred while working with the execution queue for the bootstrapper, this error is related to DPAPI/Protect/Unprotect existing queue and appending items");
                    Log.Trace(ex.ToString());
                    // Rethrown so that CreateExecutionQueue, and with it
                    // InstallItems(registrationStatus, ...), fails before the install status is
                    // set.
                    throw;
                }
            }
        }

        private Queue<ExecutionInfo> AppendDownloadsToExistingQueue(RegistryKey rk, IEnumerable<ExecutionInfo> installCandidates)
        {
            // Materialised once, so the logged count and the added items come from the same
            // enumeration.
            var installCandidateList = installCandidates.ToList();
            Log.Trace(string.Format("Adding {0} downloads to existing queue", installCandidateList.Count));
            try
            {
                // A missing, empty or undecryptable stored queue yields a fresh queue, so in those
                // cases only the new candidates are saved; otherwise the candidates are added to
                // the stored entries.
                var existingQueue = GetExistingExecutionQueue(rk, ProductName) ?? new Queue<ExecutionInfo>();
                existingQueue.AddRange(installCandidateList);
                return existingQueue;
            }
            catch (Exception)
            {
                Log.Error("An error occured while trying to append to a pre-existing execution queue");
                throw;
            }
        }

        private Queue<ExecutionInfo> GetExistingExecutionQueue(RegistryKey rk, string productName)
        {
            // The whitespace-free name is computed here so the deletes below target the same value
            // names the writer uses.
            productName = ExtensionUtils.RemoveWhiteSpace(productName);
            try
            {
                if (rk == null)
                {
                    Log.Info("GetExistingExecutionQueue registry key is null.");
                    return null;
                }
                var unprotectedExistingQueue = GetUnprotectedExistingQueue(rk, productName);
                // A non-empty queue is returned as is. An empty or unreadable queue, or a missing
                // value, leads to both the queue and seed values being removed; DeleteValue with
                // false ignores names that do not exist. The null or empty queue is then returned,
                // and the caller replaces null with a new queue.
                if (unprotectedExistingQueue?.Count > 0)
                    return unprotectedExistingQueue;

                rk.DeleteValue(productName, false);
                rk.DeleteValue(productName + "Seed", false);
                return unprotectedExistingQueue;
            }
            catch (Exception ex)
            {
                Log.Error("An error occured while trying to read a pre-existing execution queue.");
                Log.Trace(ex.ToString());
                throw;
            }
        }

        public bool IsQueueInRegistry(string productName)
        {
            try
            {
                // Reads the architecture afresh instead of using _Architecture, and opens the key
                // read-only. Returns true only when a queue decrypts to at least one entry; a
                // missing key, missing values, a decryption failure or any other exception all
                // give false.
                Architecture arch = HelperMethods.GetOsArchitecture();
                Queue<ExecutionInfo> queue;
                using (var rk = RegistryHelper.GetRegBaseKey(arch).OpenSubKey(QueueRegistryLocation, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (rk == null)
                    {
                        Log.Info($"Execution queue not found in registry: {QueueRegistryLocation}");
                        return false;
                    }
                    queue = GetUnprotectedExistingQueue(rk, productName);
                }

                Log.Info($"Existing Queue length is {queue?.Count ?? 0}");
                return queue != null && queue.Count > 0;
            }
            catch (Exception ex)
            {
                Log.Error(@"An error occured while trying to check whether execution queue exists in registry.");
                Log.Trace(ex.ToString());
                return false;
            }
        }
        
        private Queue<ExecutionInfo> GetUnprotectedExistingQueue(RegistryKey rk, string productName)
        {
            try
            {
                productName = ExtensionUtils.RemoveWhiteSpace(productName);
                // A value stored with a kind other than binary makes the cast throw, which the
                // catch turns into null like any decryption failure. Callers therefore cannot tell
                // a corrupt queue from an absent one.
                byte[] storedQueueBytes = (byte[]) rk.GetValue(productName);
                byte[] hashSeed =(byte[]) rk.GetValue(productName + "Seed");
                if (storedQueueBytes == null || hashSeed == null)
                    return null;
                // Recomputes the entropy exactly as CreateExecQueueInRegistry derived it: the
                // SHA-256 of the stored seed.
                byte[] inputKeyingMaterial = CryptoHelper.GenerateHashBytes(hashSeed, HashType.Sha256, true);
                return ProtectedData.Unprotect(storedQueueBytes, inputKeyingMaterial, DataProtectionScope.LocalMachine).FromByteArray<Queue<ExecutionInfo>>();
            }
            catch (Exception ex)
            {
                Log.Error("An error occured while trying Unprotect the data");
                Log.Trace(ex.ToString());
                return null;
            }

        }

        /// <inheritdoc cref="IUpdateManager.UninstallService"/>
        [ExcludeFromCodeCoverage]
        public bool UninstallService(string serviceName)
        {
            // Returns true only after the service was found and uninstalled. An absent service,
            // more than one match, or any error that CheckStatusAndUninstallService rethrows gives
            // false.
            Log.Trace("Trying to UninstallService(" + serviceName + ") if it exists.");
            try
            {
                ServiceController sc = GetUpdateManagerService(serviceName);
                if (sc != null)
                {
                    Log.Info($@"UninstallService - found the service - {serviceName}");
                    return CheckStatusAndUninstallService(sc, serviceName);
                }
                Log.Info(serviceName + " does not exist as a service.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($@"An error occured while trying to uninstall {serviceName}");
                Log.Trace(ex.ToString());
                return false;
            }
        }

        public ServiceController GetUpdateManagerService(string serviceName)
        {
            try
            {
                // ServiceName is compared with ordinal string equality. No match gives null, and
                // more than one makes SingleOrDefault throw InvalidOperationException, which is
                // logged and rethrown.
                return ServiceController.GetServices().SingleOrDefault(s => s.ServiceName == serviceName);
            }
            catch (InvalidOperationException ex)
            {
                Log.Error($@"More than one service found with the service name - {serviceName}!");
                Log.Trace(ex.ToString());
                throw;
            }
        }

        private static bool CheckStatusAndUninstallService(ServiceController serviceController,string serviceName)
        {
            try
            {
                // Only a Running service is stopped; any other status, pending ones included, goes
                // straight to uninstall.
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    Log.Info(serviceName + " is running.");
                    try
                    {
                        Log.Info($@"Attempting to stop the service - {serviceName}.");
                        serviceController.Stop();
                        // Waits at most 30 seconds. WaitForStatus throws
                        // System.ServiceProcess.TimeoutException, which is caught below.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Log.Info($@"Service status from SCM: {ServiceControllerStatus.Stopped}.");
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
                    {
                        // ignore and proceed with uninstall after timeout, this is because if the service is in a status for a long time,
                        // we do not want the KickoffBootstrapper thread to be in a blocked mode.
                        Log.Error($@"Could not stop the service - {serviceName} after 30 seconds timeout.");
                    }
                    catch (Exception ex)
                    {
                        // Any other stop failure aborts before the uninstall and is rethrown
                        // through the outer catch.
                        Log.Error(ex.ToString());
                        throw;
                    }
                }
                else
                    Log.Info($@"{serviceName} is not running, it's status is {serviceController.Status}.");

                Log.Info($@"UpdateManager started uninstalling the service - {serviceName}.");
                using (var servInst = new ServiceInstaller())
                {
                    // The context is set before Uninstall with an empty log file path and no
                    // command-line arguments, and Uninstall receives null as its saved state.
                    servInst.Context = new InstallContext(string.Empty, null);
                    servInst.ServiceName = serviceName;
                    servInst.Uninstall(null);
                    Log.Info($@"UpdateManager uninstalled the service - {serviceName}.");
                }
            }
            catch (Exception)
            {
                // Errors are logged and rethrown, so UninstallService reports false; true is
                // returned only after Uninstall completes.
                Log.Error($@"An error occured while trying to stop and uninstall {serviceName}.");
                throw;
            }

            return true;
        }
    }
}

/*
 * Edits a Windows service's registry entry under the system Services key, resolved against the
 * base key for the OS architecture. SetupAdditionalParams fills in Description, ensures a
 * Parameters subkey exists and appends the service name to ImagePath. DeleteAdditionalParams,
 * which takes a product name rather than a service name, removes that Parameters subkey. Both
 * methods return quietly when the service key is absent, and log then rethrow any other error.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    public static class UpdateManagerServiceHelper
    {
        /// <summary>
        /// Relative path; it ends with a backslash so plain concatenation with a service name forms
        /// a valid subkey path.
        /// </summary>
        private static string ServicePath => @"System\CurrentControlSet\Services\";
        /// <summary>
        /// Re-evaluated on every access, so each registry call asks for the OS architecture again.
        /// </summary>
        private static Architecture Architecture => Common.HelperMethods.GetOsArchitecture();

        /// <summary>
        /// Set up Parameters sub key and setting up additional parameter for a product service.
        /// </summary>
        /// <param name="serviceName"></param>
        public static void SetupAdditionalParams(string serviceName)
        {
            // With one argument Path.Combine returns the concatenated string unchanged.
            string productParametersServiceKey = Path.Combine(ServicePath + serviceName);
            try
            {
                using (RegistryKey serviceKey =
                    Common.Utilities.RegistryHelper.GetRegBaseKey(Architecture).OpenSubKey(productParametersServiceKey, true))
                {
                    if (serviceKey == null)
                    {
                        Log.Trace($"Additional {productParametersServiceKey} key not found in the registry.");
                        return;
                    }

                    // Add entries required by SCM to show this information in Services Manager
                    serviceKey.SetValue("Description", serviceName ?? "");

                    // Only existence matters here, so the returned key is disposed at once; the
                    // null check covers a failed creation.
                    serviceKey.CreateSubKey("Parameters")?.Dispose();

                    object imagePath = serviceKey.GetValue("ImagePath");
                    // Appends the service name as a command-line argument. A missing ImagePath
                    // formats as empty, giving a leading space, and each repeated call appends the
                    // name again.
                    string servicePathKey = $"{imagePath} {serviceName}";
                    serviceKey.SetValue("ImagePath", servicePathKey);

                    Log.Trace($"Added additional parameters to the Service {serviceName} registry");
                }
            }
            catch (Exception)
            {
                Log.Error($"An error occured while trying set additional service parameters in the registry for {serviceName}.");
                // Rethrows with the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Deletes Parameters sub key for a product service
        /// </summary>
        /// <param name="productName"></param>
        public static void DeleteAdditionalParams(string productName)
        {
            try
            {
                // Rebuilds the service name from the product name, so it must match the name the
                // service was installed under.
                string serviceName = $"{productName.RemoveWhiteSpace()}UpdateManagerService";
                string productParametersServiceKey = Path.Combine(ServicePath, serviceName);

                using (RegistryKey serviceKey =
                    Common.Utilities.RegistryHelper.GetRegBaseKey(Architecture).OpenSubKey(productParametersServiceKey, true))
                {
                    if (serviceKey == null)
                    {
                        Log.Trace($"Additional {productParametersServiceKey} key not found in the registry.");
                        return;
                    }
                    Log.Trace($"Deleting sub keys under {serviceKey.Name}");
                    foreach (string subKeyName in serviceKey.GetSubKeyNames())
                    {
                        // The comparison is case-sensitive; DeleteSubKey throws if Parameters
                        // itself has child subkeys.
                        if (!string.IsNullOrEmpty(subKeyName) && subKeyName == "Parameters")
                        {
                            serviceKey.DeleteSubKey(subKeyName);
                            Log.Trace($"Successfully deleted {subKeyName} under {productParametersServiceKey}.");
                        }
                    }
                }
            }
            catch(Exception)
            {
                Log.Error($"An error occurred when cleaning up the additional service parameters in the registry post Bootstrapper set up failure.");
                throw;
            }
        }
    }
}

using System.Linq;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    internal static class TestRegistry
    {
        public const string QueueKey = @"Software\Torritix\AutoUpdatePlugin\Bootstrapper";

        /// <summary>
        /// Removes a product's install status and execution queue values.
        /// </summary>
        public static void RemoveProduct(string productName)
        {
            new InstallStatusHelper(productName, HelperMethods.GetOsArchitecture()).RemoveInstallStatusRegKey();
            using (var key = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture()).OpenSubKey(QueueKey, true))
            {
                foreach (string name in key?.GetValueNames().Where(name => name.StartsWith(productName)) ?? Enumerable.Empty<string>())
                    key.DeleteValue(name);
            }
        }
    }
}

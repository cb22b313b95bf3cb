using System;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// The host's agent, with the data folder that the settings rules accept on Linux.
    /// </summary>
    internal class TestAgent : IAgent
    {
        public TestAgent(string productName)
        {
            ProductName = productName;
        }

        public string ProductName { get; }

        public string AgentDataDirectory => "/";
    }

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

    internal static class TestWait
    {
        /// <summary>
        /// Waits up to ten seconds for the condition; fails with the description otherwise.
        /// </summary>
        public static void Until(Func<bool> condition, Func<string> describe)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition(), "Timed out: " + describe());
        }
    }
}

/*
 * Tests how UpdateManager.InstallItems hands installers off. It stores an encrypted execution
 * queue in the registry, sets the product's install status, and reacts to the outcome of the
 * bootstrapper helper. HandOffHelper stands in for that helper: with no real helper every step
 * does nothing and the hand-off succeeds, and with a real one it forwards each call after noting
 * whether the queue is already readable. StoredQueue decrypts the registry value directly, so the
 * tests check its contents without going through UpdateManager. Dispose removes the values for
 * both product names and the extraction folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security;
using Xunit;
using static Torritix.Client.Framework.AutoUpdate.Tests.TestManifests;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class HandOffTests : IDisposable
    {
        private const string ProductName = "HandOffTestProduct";
        private const string SpacedProductName = "HandOff TestProduct";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets fresh settings that it can
        /// change, as the interactive-install theory does.
        /// </summary>
        private readonly SettingsHelper _Settings = new SettingsHelper(new TestAgent(ProductName));
        private readonly InstallStatusHelper _InstallStatus = new InstallStatusHelper(ProductName, HelperMethods.GetOsArchitecture());

        /// <summary>
        /// Hands on to the real helper where one is given, and notes whether the queue is readable
        /// when extraction begins; without one every step succeeds.
        /// </summary>
        private class HandOffHelper : IBootstrapperCreationHelper
        {
            private readonly IBootstrapperCreationHelper _Real;
            private readonly UpdateManager _Reader;

            public HandOffHelper(IBootstrapperCreationHelper real, UpdateManager reader)
            {
                _Real = real;
                _Reader = reader;
            }

            public bool QueueReadableAtExtraction { get; private set; }
            public string BootstrapperExePath { get; set; }
            public string CommonLibDllPath { get; set; }
            public string InterfacesDllPath { get; set; }
            public string DownloaderInterfacesDllPath { get; set; }
            public string DcfInterfacesPath { get; set; }
            public string DcfResourcesPath { get; set; }
            public string DcfUxLibPath { get; set; }
            public string DcfCommonPath { get; set; }
            public string DcfAgentPath { get; set; }
            public string UpdateManagerPluginPath { get; set; }

            public void ResolveUpdateManagerService()
            {
                // Checking here shows whether the queue was written before the helper's first step
                // runs. Without a reader the flag stays false.
                QueueReadableAtExtraction = _Reader?.IsQueueInRegistry(ProductName) ?? false;
                _Real?.ResolveUpdateManagerService();
            }

            public void VerifySignatures(string searchPattern = "*") => _Real?.VerifySignatures(searchPattern);
            public void InstallService() => _Real?.InstallService();
            public void ExtractAssemblyToFile(string path, byte[] rawBytes) => _Real?.ExtractAssemblyToFile(path, rawBytes);
            public void DeleteUpdateManagerDependencyFiles() => _Real?.DeleteUpdateManagerDependencyFiles();
        }

        public void Dispose()
        {
            TestRegistry.RemoveProduct(ProductName);
            TestRegistry.RemoveProduct(SpacedProductName);
            Helpers.TryCleanUpDirectory(_Settings.Settings.DependencyExtractionDirectory);
        }

        private static RegistrationStatus Status(string installable, RegistrationRebootSettings rebootSettings = null, string manifestExtra = "")
        {
            return new RegistrationStatus(new RegistrationConfig("channel", "https://cdn.example/", "manifest.dll", null, null, null, rebootSettings, null))
            {
                Manifest = Parse(Json(Release("2.0.0.0", "1.0.0.0", installable)).Insert(1, manifestExtra))
            };
        }

        private static Queue<ExecutionInfo> StoredQueue()
        {
            using (var key = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture()).OpenSubKey(TestRegistry.QueueKey))
            {
                // The entropy is the SHA-256 hash of the stored Seed value. With it, the queue
                // value is decrypted with machine-scope data protection and deserialized back into
                // the queue.
                byte[] entropy = CryptoHelper.GenerateHashBytes((byte[])key.GetValue(ProductName + "Seed"), HashType.Sha256, true);
                return ProtectedData.Unprotect((byte[])key.GetValue(ProductName), entropy, DataProtectionScope.LocalMachine).FromByteArray<Queue<ExecutionInfo>>();
            }
        }

        private UpdateManager SucceedingManager(List<bool> results = null)
        {
            // Neither a real helper nor a reader is given, so every bootstrapper step does nothing
            // and each hand-off reports success; results is optional.
            var manager = new UpdateManager(ProductName, new HandOffHelper(null, null), _Settings.Settings);
            manager.KickoffBootstrapperResultEvent += (sender, success) => results?.Add(success);
            return manager;
        }

        [Fact]
        public void HandOff_StoresQueue_ThenRefusedServiceRollsBack()
        {
            // A separate manager is used only to read the registry, so the helper can check the
            // queue partway through the hand-off.
            var reader = new UpdateManager(ProductName, _Settings.Settings);
            var helper = new HandOffHelper(new BootstrapperCreationHelper(ProductName, _Settings.Settings), reader);
            var manager = new UpdateManager(ProductName, helper, _Settings.Settings);
            var results = new List<bool>();
            manager.KickoffBootstrapperResultEvent += (sender, success) => results.Add(success);

            manager.InstallItems(Status(Installable("x64/setup.exe", 1)));

            // The queue was readable when the helper started, yet the assertions below find it
            // gone. This shows that the failure removed a queue that had already been stored, and
            // did not just skip writing it.
            Assert.True(helper.QueueReadableAtExtraction);
            Assert.Equal(new[] { false }, results);
            Assert.False(manager.Success);
            Assert.False(manager.IsQueueInRegistry(ProductName));
            using (var key = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture()).OpenSubKey(TestRegistry.QueueKey))
            {
                // The prefix match covers both the queue value and its Seed value.
                Assert.DoesNotContain(key.GetValueNames(), name => name.StartsWith(ProductName));
            }
            Assert.Equal(InstallStatus.InstallFailed, _InstallStatus.GetInstallStatusRegKey());
            Assert.False(Directory.Exists(_Settings.Settings.DependencyExtractionDirectory));
        }

        [Fact]
        public void SucceedingHelper_KeepsQueueAndPendingStatus_AndNextHandOffAppends()
        {
            var results = new List<bool>();
            var manager = SucceedingManager(results);

            manager.InstallItems(Status(Installable("x64/first.exe", 1)));
            // The second hand-off adds to the stored queue instead of replacing it, so the order
            // stays first then second.
            manager.InstallItems(Status(Installable("x64/second.exe", 1)));

            Assert.Equal(new[] { true, true }, results);
            Assert.True(manager.IsQueueInRegistry(ProductName));
            Assert.Equal(InstallStatus.InstallPending, _InstallStatus.GetInstallStatusRegKey());
            Assert.Equal(new[] { "first.exe", "second.exe" }, StoredQueue().Select(item => Path.GetFileName(item.FilePath)));
            // The stored path is the downloads folder plus the file name, with the installable's
            // "x64/" folder dropped.
            Assert.Equal(Path.Combine(_Settings.Settings.InstallerDownloadsDirectory, "first.exe"), StoredQueue().Peek().FilePath);
        }

        [Fact]
        public void ProductNameWithWhitespace_QueueIsStoredUnderTheNameItIsReadBy()
        {
            var manager = new UpdateManager(SpacedProductName, new HandOffHelper(null, null), _Settings.Settings);

            manager.InstallItems(Status(Installable("x64/first.exe", 1)));
            manager.InstallItems(Status(Installable("x64/second.exe", 1)));

            Assert.True(manager.IsQueueInRegistry(SpacedProductName));
            // StoredQueue reads the value named without the space, so this checks that the spaced
            // name is stored with its space removed and is still found by IsQueueInRegistry under
            // the spaced name.
            Assert.Equal(new[] { "first.exe", "second.exe" }, StoredQueue().Select(item => Path.GetFileName(item.FilePath)));
        }

        [Fact]
        public void UnreadableStoredQueue_IsReplaced()
        {
            // These bytes cannot be decrypted into a queue, so the next hand-off has to replace
            // them and not append to them.
            using (var key = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture()).CreateSubKey(TestRegistry.QueueKey))
            {
                key.SetValue(ProductName, new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                key.SetValue(ProductName + "Seed", new byte[] { 4, 5, 6 }, RegistryValueKind.Binary);
            }

            SucceedingManager().InstallItems(Status(Installable("x64/setup.exe", 1)));

            Assert.Equal("setup.exe", Path.GetFileName(StoredQueue().Single().FilePath));
        }

        /// <summary>
        /// When installs are not interactive, the quiet switch is followed by the log and
        /// destination arguments. When they are interactive, the interactive arguments are used,
        /// unless they are only whitespace, in which case the quiet switch is used instead.
        /// </summary>
        [Theory]
        [InlineData(false, "\"interactiveArguments\":\"/ui\",\"logArguments\":\"/log x\",\"destinationArguments\":\"/dir y\",", "/quiet /log x /dir y")]
        [InlineData(true, "\"interactiveArguments\":\"/ui\",", "/ui")]
        [InlineData(true, "\"interactiveArguments\":\" \",", "/quiet")]
        public void InstallerArguments_FollowInteractiveSetting(bool interactive, string arguments, string expected)
        {
            // This changes the same settings object that SucceedingManager passes to
            // UpdateManager.
            _Settings.Settings.AllowInteractiveInstalls = interactive;

            // The argument members are inserted after the first character of the installable's
            // JSON, as the manifest extras are in Status.
            SucceedingManager().InstallItems(Status(Installable("x64/setup.exe", 1).Insert(1, arguments)));

            Assert.Equal(expected, StoredQueue().Single().Arguments);
        }

        [Fact]
        public void RebootSettings_RegistrationOverridesManifest_InSeconds()
        {
            var manager = SucceedingManager();
            string manifestSettings = "\"rebootSettings\":{\"rebootDialogEnabled\":true,\"snoozeNagFrequency\":5,\"maxSnoozes\":2,\"forceRebootTime\":1},";
            manager.InstallItems(Status(Installable("x64/first.exe", 1), null, manifestSettings));
            manager.InstallItems(Status(Installable("x64/second.exe", 1), new RegistrationRebootSettings { RebootDialogEnabled = false, SnoozeNagFrequency = 10, MaxSnoozes = 3, ForceRebootTime = 5 }, manifestSettings));

            ExecutionInfo[] queue = StoredQueue().ToArray();
            // The first entry takes the manifest settings converted from minutes to seconds: a
            // snooze of 5 becomes 300 and a force-reboot time of 1 becomes 60, while the snooze
            // count 2 is kept as it is.
            Assert.Equal(new object[] { 300, 2, 60, true }, new object[] { queue[0].SnoozeNagFrequency, queue[0].MaxSnoozes, queue[0].ForceRebootTime, queue[0].RebootEnabled });
            // The second entry's registration settings replace the manifest's: 10 becomes 600, 5
            // becomes 300, the count stays 3, and the reboot dialog is off.
            Assert.Equal(new object[] { 600, 3, 300, false }, new object[] { queue[1].SnoozeNagFrequency, queue[1].MaxSnoozes, queue[1].ForceRebootTime, queue[1].RebootEnabled });
        }

        [Fact]
        public void ServiceParameters_AreSetUp()
        {
            string serviceName = ProductName + "UpdateManagerService";
            string serviceKey = @"System\CurrentControlSet\Services\" + serviceName;
            RegistryKey baseKey = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture());
            // Creates a minimal service key with only an ImagePath, so the test can see what
            // SetupAdditionalParams adds to it.
            using (var key = baseKey.CreateSubKey(serviceKey))
            {
                key.SetValue("ImagePath", "/service.exe");
            }
            try
            {
                UpdateManagerServiceHelper.SetupAdditionalParams(serviceName);
                using (var key = baseKey.OpenSubKey(serviceKey))
                {
                    // The service name is appended to the existing image path after a space.
                    Assert.Equal("/service.exe " + serviceName, key.GetValue("ImagePath"));
                    Assert.Equal(serviceName, key.GetValue("Description"));
                    Assert.Contains(key.GetSubKeyNames(), name => name.Equals("Parameters", StringComparison.OrdinalIgnoreCase));
                }
            }
            finally
            {
                // The key is removed in finally, so a failed assertion does not leave a service
                // key behind for later runs.
                baseKey.DeleteSubKeyTree(serviceKey);
            }
        }
    }
}
